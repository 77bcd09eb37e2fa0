namespace DraroTra.Logic
{
    public static partial class FolderHelper
    {
        // Column names of the folder tree and folder permission tables.
        public const string DTCOL_ID = "Id";
        public const string DTCOL_NAME = "Name";
        public const string DTCOL_PARENTID = "ParentId";
        public const string DTCOL_TYPE = "Type";
        public const string DTCOL_USERID = "UserId";
        public const string DTCOL_EMAIL = "Email";
        public const string DTCOL_CONTACTNAME = "ContactName";
        public const string DTCOL_COMPANYNAME = "CompanyName";
        public const string DTCOL_DEPARTMENT = "Department";
        public const string DTCOL_PERMISSION = "Permission";
        public const string DTCOL_CONTENTCOUNTS = "ContentCounts";

        // Type column values of the folder tree table.
        public const string DTTYPEVAL_SUBFOLDER = "Subfolder";
        public const string DTTYPEVAL_QRCODEIMAGETARGET = "QrCodeImageTarget";
    }
}
