/*
 * Turns one submission into a downloadable PDF and the form data that goes with it. The
 * constructor keeps the submission, the submitter's time zone, the read-only and page values and a
 * culture. GetSubmissionPdfDataAsync reads the form title and the saved values through the
 * request's application context and builds the text lines. It then passes those lines to WritePdf,
 * which lays them out and writes the PDF bytes by hand, using Escape on each line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using E_Forms.Controllers;
using E_Forms.Infrastructure;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;

namespace E_Forms.Models.ViewModels.Form
{
    /// <summary>
    /// A submitted form as a document the submitter keeps (downloads or mails): a PDF of the form's title, the
    /// submission's date in the submitter's time zone and each value submitted (variable name and value, in the order
    /// saved), with the read-only and page values kept when the form was submitted; and the form data of the submission.
    /// </summary>
    public class SubmittedFormModel
    {
        private readonly cf_submissions _Submission;
        private readonly string _TimeZone;
        private readonly ExtractedReadonlyValueResult _ReadonlyValues;
        private readonly ExtractedPageValueResult _PageValues;
        private readonly CultureInfo _Culture;

        public SubmittedFormModel(cf_submissions submission, string timeZone, ExtractedReadonlyValueResult readonlyValues,
            ExtractedPageValueResult pageValues, CultureInfo culture)
        {
            _Submission = submission;
            _TimeZone = timeZone;
            _ReadonlyValues = readonlyValues;
            _PageValues = pageValues;
            // A null culture falls back to the invariant culture, so the date line is still
            // formatted when no culture is given.
            _Culture = culture ?? CultureInfo.InvariantCulture;
        }

        /// <summary>The submission's PDF and its form data (form, process, instance, submitter and date).</summary>
        public Task<FormController.GetSubmissionPDFResult> GetSubmissionPdfDataAsync()
        {
            var formSubmission = _Submission as cf_form_submissions;
            var db = FormsAppContext.Current.GetPersistenceContext();
            // The form id comes from the submission itself, or else from its step-form mapping; a
            // submission that is not a form submission has no form id and gets an empty title
            // line.
            int? formId = formSubmission?.form_id ?? formSubmission?.cf_bp_step_form_mapping?.form_id;
            string formTitle = formId.HasValue ? db.cf_forms.Where(f => f.form_id == formId.Value).Select(f => f.name).FirstOrDefault() : null;
            var bp = _Submission.cf_bp_main_instances?.cf_bp_processes?.cf_business_processes;
            DateTime date = _Submission.date_created;
            try
            {
                // The stored date is treated as UTC. A null or unknown zone id makes
                // FindSystemTimeZoneById throw, so the catch leaves the UTC date in place; the
                // FormData below still carries the raw date_created.
                date = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(date, DateTimeKind.Utc), TimeZoneInfo.FindSystemTimeZoneById(_TimeZone));
            }
            catch (Exception)
            {
                // an unknown or missing time zone: the date stays in UTC
            }

            // The third, empty line puts a blank line between the header and the values.
            var lines = new List<string> { formTitle ?? "", date.ToString(_Culture), "" };
            int submissionId = _Submission.submission_id;
            // ToList runs the ordered query in the database before the strings are joined in
            // memory; ordering by bp_data_id keeps the saved order, and a null value prints as an
            // empty string.
            lines.AddRange(db.cf_bp_data.Where(d => d.submission_id == submissionId).OrderBy(d => d.bp_data_id)
                .Select(d => new { d.cf_bp_dataset.attribute_name, d.value }).ToList()
                .Select(d => d.attribute_name + ": " + d.value));
            // Read-only values come before page values, and a null result adds nothing.
            lines.AddRange((_ReadonlyValues?.Values ?? new Dictionary<string, string>()).Concat(_PageValues?.Values ?? new Dictionary<string, string>())
                .Select(v => v.Key + ": " + v.Value));

            var result = new FormController.GetSubmissionPDFResult
            {
                AttachmentData = WritePdf(lines),
                FormData = new FormDataSet
                {
                    formid = formId,
                    processId = formSubmission?.process_id ?? _Submission.cf_bp_main_instances?.process_id,
                    routingInstanceId = _Submission.bp_instance_id,
                    submitid = submissionId,
                    formTitle = formTitle,
                    process_name = bp?.name,
                    submitterSnapshotId = _Submission.user_snapshot_id,
                    submissionDate = _Submission.date_created
                }
            };
            // All the work is done synchronously, so the returned task has already completed.
            return Task.FromResult(result);
        }

        /// <summary>A PDF of <paramref name="lines"/> in Helvetica, 50 lines a page (characters outside Latin-1 as "?").</summary>
        private static byte[] WritePdf(List<string> lines)
        {
            // Splits the lines into pages of 50, with at least one page; for example, 120 lines
            // give (120+49)/50 = 3 pages.
            var pages = Enumerable.Range(0, Math.Max(1, (lines.Count + 49) / 50)).Select(p => lines.Skip(p * 50).Take(50).ToList()).ToList();
            // Objects 1 to 3 are the catalog, page tree and font, and page i becomes object 4+2i
            // with its content in 5+2i. With three pages, Kids lists 4, 6 and 8.
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((p, i) => (4 + 2 * i) + " 0 R")) + "] /Count " + pages.Count + " >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"
            };
            for (int i = 0; i < pages.Count; i++)
            {
                // 11-point text starts at (50, 800) with a leading of 14, so 50 lines end near y =
                // 100 on the 842-high page.
                var content = new StringBuilder("BT /F1 11 Tf 50 800 Td 14 TL\n");
                foreach (string line in pages[i])
                {
                    content.Append('(').Append(Escape(line)).Append(") Tj T*\n");
                }
                content.Append("ET");
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (5 + 2 * i) + " 0 R >>");
                // /Length is the character count, which matches the byte count because Escape
                // keeps only characters 32 to 255 and each of those is written as one Latin-1
                // byte.
                objects.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream");
            }

            var encoding = Encoding.GetEncoding(28591);
            using (var stream = new MemoryStream())
            {
                var offsets = new List<long>();
                Action<string> write = text => { byte[] bytes = encoding.GetBytes(text); stream.Write(bytes, 0, bytes.Length); };
                write("%PDF-1.4\n");
                for (int i = 0; i < objects.Count; i++)
                {
                    // Each object's byte offset is recorded before it is written, and the xref
                    // table lists these offsets in the same order.
                    offsets.Add(stream.Position);
                    write((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
                }
                long xref = stream.Position;
                // Entry 0 is the required free head, and each offset is zero-padded to ten digits.
                write("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n" + string.Concat(offsets.Select(o => o.ToString("D10") + " 00000 n \n")));
                write("trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
                return stream.ToArray();
            }
        }

        private static string Escape(string text)
        {
            // Control characters and characters above 255 become "?". Backslashes are doubled
            // before the parentheses are escaped, so the backslashes added for parentheses are not
            // doubled again.
            return new string((text ?? "").Select(c => c > 255 || c < 32 ? '?' : c).ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        }
    }
}
