/*
 * Holds, in one table row, the sets of fields chosen for workflow, search and report screens. Each
 * setting appears twice: as a string and as a byte array with the InBytes suffix. The constructor
 * empties only the strings, so every byte array starts null, and nothing here keeps a pair in
 * step.
 */
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.TableEntities
{
        public class GlobalFieldConfiguration : TableEntity
            {
               public GlobalFieldConfiguration()
                {
                    WorkFlowContractFields = "";
                    WorkFlowRequestFields = "";
                    ReportFields = "";
                    SearchFields = "";
                    DefaultSearchFields = "";
                    SearchCounterPartyFields = "";
                    ReportContractFields = "";
                    ReportCounterPartyFields = "";
                    ReportRequestFields = "";
            }

            /// <summary>
            /// Base reflection reads and writes the string and its InBytes companion as two
            /// independent properties; the pairs below follow the same pattern.
            /// </summary>
            public string WorkFlowContractFields { get; set; }
            /// <summary>
            /// A byte array maps to a binary table property, which the table service limits to 64
            /// KiB per value.
            /// </summary>
            public byte[] WorkFlowContractFieldsInBytes { get; set; }

            
            public string WorkFlowRequestFields { get; set; }
            public byte[] WorkFlowRequestFieldsInBytes { get; set; }

            
            public string ReportFields { get; set; }
            public byte[] ReportFieldsInBytes { get; set; }


            public string SearchFields { get; set; }
            public byte[] SearchFieldsInBytes { get; set; }


            public string DefaultSearchFields { get; set; }
            public byte[] DefaultSearchFieldsInBytes { get; set; }


            public string SearchCounterPartyFields { get; set; }
            public byte[] SearchCounterPartyFieldsInBytes { get; set; }


            public string ReportContractFields { get; set; }
            public byte[] ReportContractFieldsInBytes { get; set; }


            public string ReportCounterPartyFields { get; set; }
            public byte[] ReportCounterPartyFieldsInBytes { get; set; }


            public string ReportRequestFields { get; set; }
            public byte[] ReportRequestFieldsInBytes { get; set; }
 
        }
}
