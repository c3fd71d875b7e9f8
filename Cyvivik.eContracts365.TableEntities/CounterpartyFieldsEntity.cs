/*
 * Describes one configurable counterparty field: its internal and display names, type, choice
 * values, group, order, visibility, requirement, help texts, the forms that show it and its
 * comment settings. Every setting, including the flags and the order, is a string that starts
 * empty. An unconfigured field therefore has blank values rather than false or 0.
 */
using System;
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.TableEntities
{
        public class CounterpartyFieldsEntity : TableEntity
            {
                    public CounterpartyFieldsEntity()
                        {
                    DefaultField = "";
                    Visible = "";
                    FieldName = "";
                    FieldType = "";
                    ChoiceValues = "";
                    FieldDisplayName = "";
                    Order = "";
                    FieldGroup = "";
                    Required = "";
                    Description = "";
                    FieldHelp = "";
                    HelpText = "";
                    ShowInCreateForm = "";
                    ShowInEditForm = "";
                    CreatedBy = "";
                    ModifiedBy = "";
                    DefaultURL = "";
                    Country = "";
                    CommentYes  = "";
                    CommentNo = "";
                    CommentRequired = "";
                    

                }

                public string DefaultField { get; set; }
                public string Visible { get; set; }
                public string FieldName { get; set; }
                public string FieldType { get; set; }                
                public string ChoiceValues { get; set; }
                public string FieldDisplayName { get; set; }                
                /// <summary>
                /// This is stored as text, so ordering by it compares characters: "10" comes before
                /// "9" unless the value is first parsed to a number.
                /// </summary>
                public string Order { get; set; }
                public string FieldGroup { get; set; }
                public string Required { get; set; }
                public string Description { get; set; }                
                public string FieldHelp { get; set; }
                public string HelpText { get; set; }
                public string ShowInCreateForm { get; set; }
                public string ShowInEditForm { get; set; }
                public string CreatedBy { get; set; }
                /// <summary>
                /// Created and Modified are non-nullable and hold DateTime.MinValue until set,
                /// which the table service does not accept, so both need values before the row is
                /// written.
                /// </summary>
                public DateTime Created { get; set; }                
                public string ModifiedBy { get; set; }
                public DateTime Modified { get; set; }
                public string DefaultURL { get; set; }
                public string Country { get; set; }
                public string CommentYes { get; set; }
                public string CommentNo { get; set; }
                public string CommentRequired { get; set; }
            }

}
