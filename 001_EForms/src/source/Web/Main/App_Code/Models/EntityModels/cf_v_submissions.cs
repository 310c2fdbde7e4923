/*
 * Row class with no logic, holding data, submission, form and field ids, a position, and the
 * value, label and type strings; only Repeat_Id may be null.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace E_Forms.Models
{
    public class cf_v_submissions
    {
        public int Data_Id { get; set; }

        public Nullable<int> Repeat_Id { get; set; }

        public int Submission_Id { get; set; }

        public int Form_Id { get; set; }

        public int Field_Id { get; set; }

        public int Position { get; set; }

        public string Value { get; set; }

        public string Label { get; set; }

        public string Type { get; set; }
    }
}
