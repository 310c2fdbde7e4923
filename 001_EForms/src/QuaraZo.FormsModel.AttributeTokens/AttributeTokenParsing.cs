namespace QuaraZo.FormsModel.AttributeTokens
{
    /// <summary>Whether, and how, the current date and time tokens are put in the user's (the process's) time zone.</summary>
    public enum ConvertToLocalDateFormat
    {
        /// <summary>Kept in UTC.</summary>
        DoNotConvert = 0,
        /// <summary>Converted to the time zone given.</summary>
        Convert = 1,
        Yes = Convert,
        /// <summary>Converted, a date and time written in full.</summary>
        DateTime = Convert,
        /// <summary>Converted, the time only.</summary>
        Time = 2,
        /// <summary>Converted, with the time zone's name after it.</summary>
        UseTimeZoneCode = 3,
        /// <summary>Converted, date and time written as the user's culture writes them.</summary>
        COMBINED = 4
    }

    /// <summary>Where the text whose tokens are parsed is shown (so that a fault names its place).</summary>
    public enum AttributeTokenParsingMode
    {
        /// <summary>A field's default value.</summary>
        TokenParsingAttribute,
        /// <summary>A label, tooltip or help text of a form (HTML).</summary>
        Html,
        /// <summary>A message (an e-mail, a thank-you message).</summary>
        Msg,
        /// <summary>A text the routing fills as it runs (a start event's message or URL).</summary>
        RuntimeParsing
    }

    /// <summary>The step the tokens are parsed for (the "step name" and "step id" tokens).</summary>
    public class ParseTokenOptions
    {
        public string StepName { get; set; }
        public int StepId { get; set; }
    }

    /// <summary>Where a text with tokens comes from: the field, and the process it belongs to.</summary>
    public class AttributeTokenParsingInfo
    {
        public AttributeTokenParsingInfo(AttributeTokenParsingMode mode, int parsingFieldId, int processId, string processName)
        {
            Mode = mode;
            ParsingFieldId = parsingFieldId;
            ProcessId = processId;
            ProcessName = processName;
        }

        public AttributeTokenParsingMode Mode { get; private set; }
        public int ParsingFieldId { get; private set; }
        public int ProcessId { get; private set; }
        public string ProcessName { get; private set; }
    }
}
