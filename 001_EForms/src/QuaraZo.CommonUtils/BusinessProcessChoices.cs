namespace QuaraZo.CommonUtils
{
    /// <summary>Whether a business process is published (column cf_business_processes.is_activated).</summary>
    public enum BusinessProcessActivationStatus : byte
    {
        Unpublished = 0,
        Published = 1
    }

    /// <summary>The yes/no columns of the process tables (is_global, is_triggerpublic, the notification switches).</summary>
    public enum FormsYesNoChoice : byte
    {
        No = 0,
        Yes = 1
    }

    /// <summary>The format a business process saves its submissions in to the repository (column savetolf_format).</summary>
    public enum FormsSaveToLFFormat
    {
        PDF = 0,
        TIFF = 1
    }

    /// <summary>Whether a timer trigger (column cf_timers.status) is in force.</summary>
    public enum TimerStatusValues
    {
        Off = 0,
        On = 1
    }

    /// <summary>What a record (an instance error, InstanceErrorDC.Type) is about.</summary>
    public enum RecordTypes
    {
        Instance = 0
    }
}
