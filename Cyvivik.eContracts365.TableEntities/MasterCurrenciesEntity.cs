/*
 * Two table row shapes for currencies. MasterCurrenciesEntity holds only a name and abbreviation,
 * while CurrenciesEntity adds a BaseCurrency, a TranslationRate and audit columns.
 */
using Microsoft.WindowsAzure.Storage.Table;
using System;

namespace Cyvivik.eContracts365.TableEntities
{
    public class MasterCurrenciesEntity : TableEntity
    {
        public MasterCurrenciesEntity()
        {
            Currency = "";
            Abbreviation = "";
        }
        public string Currency { get; set; }
        public string Abbreviation { get; set; }
    }

    public class CurrenciesEntity : TableEntity
    {
        public CurrenciesEntity()
        {
            Currency = "";
            Abbreviation = "";
            BaseCurrency = "";
            // TranslationRate is a double that starts at 0, so a new row carries a rate of 0 until
            // one is set. Created and Modified stay DateTime.MinValue until assigned.
            TranslationRate = 0;
            CreatedBy = "";
            ModifiedBy = "";
        }
        public string Currency { get; set; }
        public string Abbreviation { get; set; }
        public string BaseCurrency { get; set; }
        public double TranslationRate { get; set; }
        public string CreatedBy { get; set; }
        public System.DateTime Created { get; set; }
        public string ModifiedBy { get; set; }
        public System.DateTime Modified { get; set; }
    }
}
