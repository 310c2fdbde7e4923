/*
 * Describes the columns of a submission listing. Each header has a label, a position and a type.
 * The two subclasses add an id: a number for form fields and a string key for system or workflow
 * information.
 */
using System;

namespace E_Forms.Models.ViewModels.Design
{
    public class SubmissionHeader
    {
        public string Label { get; set; }
        public int Position { get; set; }
        public string Type { get; set; }

        public SubmissionHeader()
        {
        }
        public SubmissionHeader(string headerLabel, int headerPosition, string type)
        {
            this.Label = headerLabel;
            this.Position = headerPosition;
            this.Type = type;
        }
    }
    public class SubmissionHeader4Field : SubmissionHeader
    {
        public int Id { get; set; }

        public SubmissionHeader4Field()
        {
        }
        public SubmissionHeader4Field(string headerLabel, int headerId, int headerPosition, string type)
        {
            this.Label = headerLabel;
            this.Id = headerId;
            this.Position = headerPosition;
            this.Type = type;
        }

    }

    public class SubmissionHeader4Info : SubmissionHeader
    {
        /// <summary>
        /// This is the string key that SubmissionEntry switches on, such as submissionId or
        /// routingStatus, to pick which value fills the column.
        /// </summary>
        public string Id { get; set; }
        public SubmissionHeader4Info()
        {
        }
        public SubmissionHeader4Info(string headerLabel, string headerId, int headerPosition, string type)
        {
            this.Label = headerLabel;
            this.Id = headerId;
            this.Position = headerPosition;
            this.Type = type;
        }
    }
}
