namespace Cyvivik.eContracts365.SPWeb.Models
{
    /// <summary>
    /// One line of the field-mapping grid: a standard column (ColumnOne) and the contract field mapped to it (ColumnTwo).
    /// </summary>
    public class MappingTable
    {
        public string ColumnOne { get; set; }
        public string ColumnTwo { get; set; }
    }
}
