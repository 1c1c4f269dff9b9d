/*
 * Declares two plain data holders with no logic: an item name with its quantity, and a recent
 * invoice's display text, customer, total and date.
 */
using System;
using Oracle.ManagedDataAccess.Client;

using taxpayer_terminal.Models;

namespace taxpayer_terminal.Services
{
    public class ItemQuantityModel
    {
        public string ItemName { get; set; }
        public double Quantity { get; set; }
    }
}


namespace taxpayer_terminal.Services
{
    public class RecentInvoice
    {
        public string DisplayAmount { get; set; }
        public string CustomerName { get; set; }
        public double TotalAmount { get; set; }
        public DateTime InvoiceDate { get; set; }
    }
}
