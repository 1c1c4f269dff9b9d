/*
 * Holds one admin request record and turns its STATUS and REQUEST_TYPE codes into Arabic display
 * labels and hex color strings for the view. The computed properties read the stored fields on
 * every get and cache nothing, so changing STATUS or REQUEST_TYPE changes what they return. AMOUNT
 * and TAX_AMOUNT are kept as text and are never parsed here.
 */
using System;

namespace taxpayer_terminal.Models
{
    public class AdminRequest
    {
        public int ID { get; set; }
        public string FULL_NAME { get; set; }
        public string REASON { get; set; }
        public string STATUS { get; set; }

        public DateTime CREATE_DATE { get; set; }
        public string REQUEST_TYPE { get; set; }
        public string BUYER_TIN { get; set; }
        public string BUYER_NAME { get; set; }

        public string AMOUNT { get; set; }
        public string INVOICE_NO { get; set; }
        public int INVOICE_ID { get; set; }

        public string TAX_AMOUNT { get; set; }


        /// <summary>
        /// Unlisted status codes get the unknown label. For ADMIN_APPROVE the request type also
        /// matters: REPRINT and DEVICE_REGISTER count as complete, and any other type shows the
        /// in-progress label that names the tax stage.
        /// </summary>
        public string STATUS_TEXT
        {
            get
            {
                switch (STATUS)
                {
                    case "ADMIN_APPROVE":
                        // Example: STATUS ADMIN_APPROVE with REQUEST_TYPE CANCEL returns the
                        // tax-stage label, while REPRINT returns the same completed label as
                        // TAX_APPROVE.
                        if (REQUEST_TYPE != "REPRINT" && REQUEST_TYPE != "DEVICE_REGISTER")
                            return "قيد الإجراء - الضرائب";
                        else
                            if (REQUEST_TYPE == "REPRINT") return "إكتمل";
                        else if (REQUEST_TYPE == "DEVICE_REGISTER") return "إكتمل";
                        break;
                    case "TAX_APPROVE": return "إكتمل";
                    case "REJECTED": return "تم الرفض";
                    case "TAX_REJECT": return " تم الرفض - الضرائب";
                    case "PENDING": return "قيد الانتظار";
                    case "SUBMITED": return "تحت المعالجة";
                    case "SUBMITED_ADMIN": return "تحت المعالجة";
                    default: return "غير معروف";
                }

                return "غير معروف";
            }
        }

        /// <summary>
        /// Follows the same ADMIN_APPROVE split as STATUS_TEXT. REJECTED and TAX_REJECT share one
        /// color. Any code not listed, SUBMITED_ADMIN included, gets the default color.
        /// </summary>
        public string STATUS_COLOR
        {
            get
            {
                switch (STATUS)
                {
                    case "ADMIN_APPROVE":
                        if (REQUEST_TYPE != "REPRINT" && REQUEST_TYPE != "DEVICE_REGISTER")
                            return "#FFB74D";
                        else
                            if (REQUEST_TYPE == "REPRINT") return "#4CAF50";
                        else if (REQUEST_TYPE == "DEVICE_REGISTER") return "#4CAF50";
                        break;
                    case "TAX_APPROVE": return "#4CAF50";
                    case "REJECTED": return "#DC3545";
                    case "TAX_REJECT": return "#DC3545";
                    case "PENDING": return "#FFC107";
                    case "SUBMITED": return "#17A2B8";
                    default: return "#6C757D";
                }
                return "#6C757D";
            }
        }
        /// <summary>
        /// A null or unrecognized type returns the unknown label.
        /// </summary>
        public string REQUEST_TYPE_TEXT
        {
            get
            {
                switch (REQUEST_TYPE)
                {
                    case "CANCEL": return "إلغاء فاتورة";
                    case "NEGATIVE": return "فاتورة سالبة";
                    case "REPRINT": return "إعادة طباعة";
                    case "DEVICE_REGISTER": return "تسجيل جهاز ";
                    default: return "غير معروف";
                }
            }
        }

    }
}
