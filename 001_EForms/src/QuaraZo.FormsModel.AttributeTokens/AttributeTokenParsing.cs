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

        /// <summary>A text of step <paramref name="stepId"/> of business process <paramref name="bpId"/> (a start event's message).</summary>
        public AttributeTokenParsingInfo(AttributeTokenParsingMode mode, int stepId, int bpId, string bpName, string stepName = null)
            : this(mode, 0, bpId, bpName)
        {
            StepId = stepId;
            StepName = stepName;
        }

        /// <summary>A text of step <paramref name="stepId"/> parsed for instance <paramref name="instanceId"/> of process <paramref name="processId"/>.</summary>
        public AttributeTokenParsingInfo(AttributeTokenParsingMode mode, int stepId, int instanceId, int processId, string processName)
            : this(mode, 0, processId, processName)
        {
            StepId = stepId;
            InstanceId = instanceId;
        }

        public AttributeTokenParsingMode Mode { get; private set; }
        public int StepId { get; private set; }
        public string StepName { get; private set; }
        public int InstanceId { get; private set; }
        public int ParsingFieldId { get; private set; }
        public int ProcessId { get; private set; }
        public string ProcessName { get; private set; }
    }
}
