/*
 * Defines the data shapes for a forms application. The routing-flow graph is serialized under
 * DataContract names, and its node and connection subtypes are registered as known types so that
 * mixed elements round-trip through a base-typed member. The file also holds plain holders for
 * form design, email, paging and library listings. TokenParser replaces placeholders such as
 * %(Field12) or %(Section3) in a template with HTML-encoded values read from the database, then
 * turns newlines into <br>. Its constructor must receive the form and submission ids first,
 * because the lookups filter on them.
 */
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Web;
using WebCommonCtrls;
using E_Forms.Infrastructure;

namespace E_Forms.Classes
{
    //Routing Flow
	[DataContract(Name = "routingElement", Namespace = "")]
	[KnownType(typeof(RoutingNode))]
	[KnownType(typeof(RoutingConnection))]
	public class RoutingFlowElement
	{
		[DataMember(EmitDefaultValue = false)]
		public string id;
		[DataMember(EmitDefaultValue = false)]
		public string name;
		[DataMember(EmitDefaultValue = false)]
		public string cls;
		[DataMember(EmitDefaultValue = false)]
		public string type;
	}

	[DataContract(Name = "flowNode", Namespace = "")]
	[KnownType(typeof(RoutingTask))]
	[KnownType(typeof(RoutingEvent))]
	[KnownType(typeof(RoutingGateway))]
	public class RoutingNode : RoutingFlowElement
	{
        /// <summary>
        /// With EmitDefaultValue = false, a coordinate of 0 is omitted from the serialized output,
        /// so readers see it as absent rather than as zero.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int x;
        [DataMember(EmitDefaultValue = false)]
        public int y;
	}

	[DataContract(Name = "task", Namespace = "")]
	public class RoutingTask : RoutingNode
	{
		[DataMember(EmitDefaultValue = false)]
		public List<string> actions;
		[DataMember(EmitDefaultValue = false)]
		public string NotifyTo;
		[DataMember(EmitDefaultValue = false)]
		public string NotifyFrom;
		[DataMember(EmitDefaultValue = false)]
		public string NotifySubject;
		[DataMember(EmitDefaultValue = false)]
		public string NotifyContent;
        [DataMember(EmitDefaultValue = false)]
        public string webhookURL;
	}

	[DataContract(Name = "event", Namespace = "")]
	public class RoutingEvent : RoutingNode
	{

	}
	[DataContract(Name = "gateway", Namespace = "")]
	public class RoutingGateway : RoutingNode
	{
		[DataMember(EmitDefaultValue = false)]
		public string direction;
	}
	[DataContract(Name = "seqFlow", Namespace = "")]
	public class RoutingConnection : RoutingFlowElement
	{
        [DataMember(EmitDefaultValue = false)]
        public string source;
        [DataMember(EmitDefaultValue = false)]
        public string target;
        /// <summary>
        /// A false isDefault is omitted for the same reason, so only true values appear in the
        /// serialized form.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool isDefault;
        [DataMember(EmitDefaultValue = false)]
        public string conditionExpression;
	}

	public class RoutingFinalStep
	{
		public string FinalStepName = "";
		public bool Lock;
		public bool Recall;
		public int FinalStepNum;
    }

    public class AutoSugTrustee
    {
        public string Type;
        public string Name;
        public string RDN;
        public string Sid;
        public int Id;
    }

	//Form Design
	public class FormScript
	{
		public string css = "";
		public string js = "";
		public string res = "";
	}

	public class FormPublicInfo
	{
		public bool Ispub;
		public string FriendlyName;
	}


	public class FormDesign
	{
		public string Name = "";
		public string Title = "";
		public string Desc = "";
		public string Tags = "";
		public string FormWidth = "";
		public string LabelWidth = "";
		public string LabelPos = "";
		public bool IsResponsive;
		public string ConfirmMsg = "";
		public string ConfirmUrl = "";
		public string ThankYouOpt = "";
		public bool EmailNotif;
		public bool IsDraftAllowed;
		public List<Email> Emails = new List<Email>();
		public string ValidationLevel = "";
		public string FormRes = "";
		public string EmailAdd = "";
		public string EmailTxt = "";
		public bool ShowHeader;
		public string BtnTxt;

	}

	public class RoutingConfirmation
	{
		public bool UseEmail;
		public Email Email;
		public string Opt = "text";
		public string OptContent = "";
	}
	public class RoutingNotification
	{
		public Email Email;
	}
	public class Email
	{
		public string Title = "";
		public string From = "";
		public string To = "";
		public string Subject = "";
		public string Content = "";
	}
	public class FormData
	{
		public string FormWidth;
		public string LabelWidth;
		public IHtmlString FormScripts;
		public IHtmlString FormPreviewCss;
		public IHtmlString FormCustomCss;
		public int? ThemeId;
		public string Css;
		public bool? Ispublic;
		public string ValidationLevel;
	}


	public class TokenParser
	{
		public int FormId { get; set; }
		public int SubmissionId { get; set; }

		public TokenParser(int formId, int subId)
		{
			FormId = formId;
			SubmissionId = subId;
		}


		/// <summary>
		/// Null input yields "". When no placeholder pattern matches, the input is returned
		/// unchanged and no database context is opened, so newlines are kept as they are in that
		/// case. Detection ignores case, but each Replace call matches case exactly, so only tokens
		/// spelled as in those calls are substituted.
		/// </summary>
		public string ParseTokens(string inString)
		{
			if(inString == null)
			{
				return "";
			}

			string result = inString;

			var fieldRegex = new System.Text.RegularExpressions.Regex(@"%\(Field(\d+)\)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
			var fieldmatch = fieldRegex.Match(inString);
			var sectionRegex = new System.Text.RegularExpressions.Regex(@"%\(Section(\d+)\)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
			var sectionmatch = sectionRegex.Match(inString);
			var usrGeneralRegex = new System.Text.RegularExpressions.Regex(@"%\(Submitter_Name\)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
			var usrGeneralmatch = usrGeneralRegex.Match(inString);
			var usrEmailRegex = new System.Text.RegularExpressions.Regex(@"%\(Submitter_Email\)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
			var usrEmailmatch = usrEmailRegex.Match(inString);
			var userRegex = new System.Text.RegularExpressions.Regex(@"%\(User\)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
			var userMatch = userRegex.Match(inString);
			var commentRegex = new System.Text.RegularExpressions.Regex(@"%\(Comment\)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
			var commentMatch = commentRegex.Match(inString);
			var actionRegex = new System.Text.RegularExpressions.Regex(@"%\(Action\)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
			var actionMatch = actionRegex.Match(inString);
			if (fieldmatch.Success || sectionmatch.Success || usrGeneralmatch.Success || usrEmailmatch.Success || userMatch.Success || commentMatch.Success || actionMatch.Success)
			{
				using (var ctx = new LFFormsEntities())
				{
					var form = ctx.cf_forms.FirstOrDefault(r => r.form_id.Equals(FormId));
					// OfType narrows the submissions set to the cf_form_submissions subtype before
					// matching the id.
					var submission = ctx.cf_submissions.OfType<cf_form_submissions>().FirstOrDefault(r => r.submission_id.Equals(SubmissionId));
					while (fieldmatch.Success)
					{
						// Group 1 holds the digits, so "%(Field12)" gives "12". Replace swaps
						// every occurrence of that token at once, so when a token repeats, its
						// later matches find nothing left to replace.
						var varIdInString = fieldmatch.Groups[1].Value;
						int fid = int.Parse(varIdInString);
                        // The field's dataset member path links it to stored values. If the id is
                        // not a field of this form, SingleOrDefault yields null and the token
                        // becomes empty text.
                        string variablePath = ctx.cf_fields.Where(fd => fd.form_id == FormId && fd.field_id == fid).Select(fd => fd.cf_bp_dataset.member_path).SingleOrDefault();
                        cf_bp_data bpData = variablePath == null ? null : ctx.cf_bp_data.FirstOrDefault(r => r.member_path.Equals(variablePath) && r.submission_id.Equals(SubmissionId));
                        string value = bpData == null ? string.Empty : HttpUtility.HtmlEncode(bpData.value);
                        result = result.Replace("%(Field" + varIdInString + ")", value);

						fieldmatch = fieldmatch.NextMatch();
					}

					while (sectionmatch.Success)
					{
						var varIdInString = sectionmatch.Groups[1].Value;
						int sid = int.Parse(varIdInString);
						// Only a field of type "section" counts. An unknown id replaces the token
						// with empty text and moves on.
						var section = ctx.cf_fields.FirstOrDefault(r => r.form_id.Equals(FormId) && r.field_id.Equals(sid) && r.type.Equals("section"));
						if (section == null)
						{
							result = result.Replace("%(Section" + varIdInString + ")", string.Empty);
							sectionmatch = sectionmatch.NextMatch();
							continue;
						}
						int sectionPosition = section.position;
						string returnSectionString = string.Empty;
						Dictionary<string, cf_bp_data[]> tempDic = new Dictionary<string, cf_bp_data[]>();
						int sectionCountMax = 1; //determines iterations of next foreach
						// Walks forward through consecutive positions and stops at the first
						// missing position or the next section. For example, a section at 4 with
						// fields at 5 and 6 and another section at 7 collects fields 5 and 6.
						for (var i = sectionPosition+1; ; i++)
						{
							var tempField = ctx.cf_fields.FirstOrDefault(r => r.form_id.Equals(FormId) && r.position.Equals(i));
							if (tempField == null || tempField.type == "section")
							{
								break;
							}

							// Custom fields are skipped. Each other field adds its stored values
							// for this submission, keyed by label, so when two fields share a
							// label only the later field's values are kept.
							if (tempField.type != "custom")
							{
                                // Single throws if the path query returns no row or more than one.
                                string variablePath = ctx.cf_fields.Where(fd => fd.form_id == FormId && fd.field_id == tempField.field_id).Select(fd => fd.cf_bp_dataset.member_path).Single();
                                cf_bp_data[] bpDatas = ctx.cf_bp_data.Where(r => r.member_path.Equals(variablePath) && r.submission_id.Equals(SubmissionId)).ToArray();
                                tempDic[tempField.label] = bpDatas;
                                // sectionCountMax becomes the length of the longest value array.
                                // Because it starts at 1, a section whose fields have no data
                                // still produces one block.
                                if (bpDatas.Count() > sectionCountMax)
                                {
                                    sectionCountMax = bpDatas.Count();
                                }
							}
						}
						// Emits one block per repeat index, each label in bold followed by that
						// index's value, or a blank when a field has fewer values. For example,
						// label A with 2 values and B with 1 gives the blocks A,B and A,(blank),
						// each closed by an extra <br>.
						for (var sc = 0; sc < sectionCountMax; sc++)
						{
							foreach (var row in tempDic)
							{
                                returnSectionString = returnSectionString + "<b>" + row.Key + "</b><br>" + (row.Value.Count() > sc ? HttpUtility.HtmlEncode(row.Value[sc].value) : string.Empty) + "<br>";
								
							}
							returnSectionString = returnSectionString + "<br>";
						}
						result = result.Replace("%(Section" + varIdInString + ")", returnSectionString);

						sectionmatch = sectionmatch.NextMatch();
					}




					if (commentMatch.Success)
					{
						result = result.Replace("%(Comment)", HttpUtility.HtmlEncode(submission.comment ?? string.Empty));
					}
					if (actionMatch.Success)
					{
						result = result.Replace("%(Action)", HttpUtility.HtmlEncode(submission.action ?? string.Empty));
					}

					if (userMatch.Success)
					{
						result = result.Replace("%(User)", HttpUtility.HtmlEncode(submission.cf_user_snapshot.GetRawDisplayName() ?? ""));
					}
                    // The directory setting is split on ';' and each entry is tried in order. The
                    // first one that returns info for the submitter's username supplies both name
                    // and email, and if none does, both tokens become empty.
                    if (usrGeneralmatch.Success || usrEmailmatch.Success)
                    {
						var activedirInfo = FormsCustomConfigManager.GetActiveDirString();
						string username = string.Empty;
						string userEmail = string.Empty;
						foreach (string activedirString in activedirInfo.Split(';'))
						{
							ActiveDirHelper helper = new ActiveDirHelper(activedirString);
							ActiveDirInfo info = helper.GetActiveDirInfobyUser(submission.cf_user_snapshot.username, true);
							if (info == null)
							{
								continue;
							}
							else
							{
								username = info.UserName;
								userEmail = info.UserEmail;
								break;
							}
						}
						result = result.Replace("%(Submitter_Name)", HttpUtility.HtmlEncode(username));
						result = result.Replace("%(Submitter_Email)", HttpUtility.HtmlEncode(userEmail));
                    }

                    // Runs after every substitution, so line breaks inside inserted values also
                    // become <br>.
                    result = result.Replace("\n", "<br>");
					return result;
				}
			}
			else
			{
				return result;
			}
		}
	}

    public class LibItem
    {
        public cf_forms Cf_form { get; set; }
        public int NumberOfSubmission { get; set; }
        public DateTime? LatestSubmission { get; set; }
        public string HasBP { get; set; }
    }

    public class PagedList<T>
    {
        public List<T> Entities { get; set; }
        public int TotalEntryCount { get; set; }
        public PagedList()
        {
            // Entities starts as an empty list, so callers can add to it without a null check.
            Entities = new List<T>();
        }
    }
}
