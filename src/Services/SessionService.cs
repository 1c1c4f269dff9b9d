/*
 * Holds session-wide state for the application, mostly in static properties shared by every
 * caller: the logged-in user, current invoice values, invoice line collections, per-key rate
 * lists, and seller products and services. A few instance members exist alongside, and these
 * belong to each SessionService object separately. Login status is derived from CurrentUser rather
 * than stored.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using taxpayer_terminal.Models;

namespace taxpayer_terminal.Services
{
    public class SessionService
    {
        /// <summary>
        /// The first five members are instance members, unlike the static ones below, so separate
        /// SessionService objects do not share them.
        /// </summary>
        public ObservableCollection<InvoiceDetail> AllServItems { get; set; }
        public ObservableCollection<InvoiceDetail> PagedServItems { get; set; }
        public ObservableCollection<TelBuyer> Buyers { get; set; } = new ObservableCollection<TelBuyer>();
        public TelBuyer buyer = new TelBuyer();
        public static ObservableCollection<InvoiceDataModel> DInvoice { get; set; } = new ObservableCollection<InvoiceDataModel>();
        public static TelInvoice selInvoices { get; set; }

        public static int indexitem { get; set; }
        public static bool ItemIsup { get; set; }
        public static LoginResult CurrentUser { get; set; }
        public static LoginResult CurrentSellerId { get; set; }
        public static LoginResult CurrentInvoiceTpye { get; set; }
        public static string UserId { get; set; }
        public static string Invoice_num { get; set; }
        public static string SellerId { get; set; }
        public static string InvoiceTpye { get; set; }
        public static string InvoCreateTp { get; set; }
        public static string CreateDate { get; set; }
        public static decimal tptpay { get; set; }
        public static decimal totax { get; set; }
        public static string totwords { get; set; }
        public static ObservableCollection<InvoiceDetail> ServItem { get; set; } = new ObservableCollection<InvoiceDetail>();
        public static ObservableCollection<InvoiceDetail> inv_serv { get; set; } = new ObservableCollection<InvoiceDetail>();
        /// <summary>
        /// Both dictionaries are plain static Dictionary instances keyed by int. Every caller reads
        /// and writes the same lists.
        /// </summary>
        public static Dictionary<int, List<ExtraRateData>> item_ex_rate = new Dictionary<int, List<ExtraRateData>>();
        public static Dictionary<int, List<ExtraRateData>> seller_ex_rate = new Dictionary<int, List<ExtraRateData>>();

        public static ObservableCollection<TelInvoice> invoicedata { get; set; } = new ObservableCollection<TelInvoice>();
        public static InvoiceDataModel getInv { get; set; } = new InvoiceDataModel();
        public static InvoiceDetail getitem { get; set; } = new InvoiceDetail();
        /// <summary>
        /// Recomputed on each read, so it turns false as soon as CurrentUser is set to null.
        /// </summary>
        public static bool IsLoggedIn => CurrentUser != null;
        public static string seller_tin { get; set; }
        public static List<Tel_product_Detail> seller_products { get; set; } = new List<Tel_product_Detail>();
        public static List<Tel_Service_Detail> seller_services { get; set; } = new List<Tel_Service_Detail>();
        /// <summary>
        /// Only CurrentUser is reset. Invoice data, collections, dictionaries and seller values
        /// keep their contents after Clear.
        /// </summary>
        public static void Clear()
        {
            CurrentUser = null;
        }
    }
}
