namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// Where the business process library's templates are downloaded from (the "mode" of a download request):
    /// the public library unless a local, test or staging library is asked for.
    /// </summary>
    public enum FormsBusinessProcessLibraryMode
    {
        Production = 0,
        Local = 1,
        Test = 2,
        Staging = 3
    }
}
