namespace E_Forms.Classes
{
    /// <summary>
    /// How a repeatable field (a table or a collection) adds its rows, as its sub-label's "repeatableRowsType" holds it
    /// (0: a fixed number of rows, 1: rows within a range, 2: rows appended as the user asks; the form converter reads the
    /// same numbers). The form generator's versions name the same three kinds differently, so each name stands here.
    /// </summary>
    public enum RepeatableRowsType
    {
        NonRepeatable = 0,
        RowCount = 0,
        DIV_REPEATABLE_NO_OTHER = 1,
        RowNum = 1,
        RepeatableRowsWithoutSelectableRowLabels = 1,
        TABLE_REPEATABLE = 2,
        Both = 2,
        RepeatableRowSequentialNumbering = 2,
        /// <summary>Appended rows whose labels the user picks.</summary>
        RepeatableRowSelectableRowLabel = 3
    }
}
