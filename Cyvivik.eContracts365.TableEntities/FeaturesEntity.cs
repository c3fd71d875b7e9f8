/*
 * Stores one feature's state as a table row: name, description, status, configuration text and
 * activation key, plus who activated or deactivated it and when. Activated and DeActivated are
 * nullable and stay null until set. Enable starts as "NO" in capitals, while every other string
 * starts empty.
 */
using Microsoft.WindowsAzure.Storage.Table;
using System;

namespace Cyvivik.eContracts365.TableEntities
{
    public class FeaturesEntity : TableEntity
    {
        public FeaturesEntity()
        {
            FeatureName = "";
            Description = "";
            Status = "";
            Configuration = "";
            ActivatedBy = "";
            DeActivatedBy = "";
            ActivationKey = "";
            Enable = "NO";
        }
        public string FeatureName { get; set; }
        public string Description { get; set; }
        public string Status { get; set; }
        public string Configuration { get; set; }
        public string ActivatedBy { get; set; }
        public DateTime? Activated { get; set; }
        public string DeActivatedBy { get; set; }
        public DateTime? DeActivated { get; set; }
        public string ActivationKey { get; set; }
        public string Enable { get; set; }
    }
}
