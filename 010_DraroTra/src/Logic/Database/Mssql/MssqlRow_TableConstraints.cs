namespace DraroTra.Logic.Database.Mssql
{
    /// <summary>
    /// This class maps to a returned row database query on the INFORMATION_SCHEMA.TABLE_CONSTRAINTS
    /// database view or view built upon it.
    /// </summary>
    public class MssqlRow_TableConstraints
    {
        public string table_view { get; set; }
        public string object_type { get; set; }

        /// <summary>
        /// Can be : PRIMARY KEY, FOREIGN KEY or CHECK
        /// </summary>
        public string constraint_type { get; set; }
        public string constraint_name { get; set; }

        /// <summary>
        /// For PRIMARY KEY, FOREIGN and UNIQUE constraints, this
        /// column holds a concatenation of the columns
        /// to which the constraint applies
        /// e.g. Primary Key (PersonId), Unique (PersonId, Title)
        /// </summary>
        public string details { get; set; }
    }
}
