/*
 * Pairs identifying text and a customer name with an int count and three decimal amounts, and
 * carries the TransactionEntity list behind them. The numeric fields are not nullable, so they
 * read zero when unset, while the list stays null until assigned.
 */
using System;
using System.Collections.Generic;
using GALREVAN.ZalroLio.Entities;

namespace GALREVAN.ZalroLio.Models
{
    /// <summary>
    /// A subscriber's tariff details: its transactions and their totals.
    /// </summary>
    public class ViewTariffDetailsModel
    {
        public Guid? Id { get; set; }
        public string Code { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        public string CustomerName { get; set; }
        public int GiaoDich { get; set; }
        public decimal ThanhTien { get; set; }
        public decimal GiamTru { get; set; }
        public decimal TienCuoc { get; set; }
        public List<TransactionEntity> ListTransaction { get; set; }
    }
}
