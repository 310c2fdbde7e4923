namespace QuaraZo.EntityModels
{
    /// <summary>
    /// The grid whose column widths a user keeps (cf_user_profile.grid_column_widths, one entry per grid). The client
    /// names the grid by its number, and the widths are kept under that number.
    /// </summary>
    public enum ColumnWidthType
    {
    }
}
