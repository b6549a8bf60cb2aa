/*
 * Carries one Guid, FileId, in a mutable class with no logic or validation of its own.
 */
using GALREVAN.ZalroLio.DB;
using System;
using GALREVAN.Framework.Entities;
using GALREVAN.ZalroLio.Entities;
using System.Net.Http;
using GALREVAN.ZalroLio.ETLBusiness;

namespace GALREVAN.ZalroLio.Business.BillingPeriod
    {
    public class BillingPeriodProcessModel
        {
        public Guid FileId { get; set; }
        }
    }
