/*
 * Builds pieces of the input form page from state kept on the partial FormGenerator instance: it
 * checks browser support for payment, corrects the payment switch, converts tokens, fills the
 * shared formData object and stores it in session, and renders HTML fragments for the draft
 * dialog, honeypot, payment form, reCAPTCHA and pagination. The fields _submission, _routingXml,
 * _formMode, _routingInstanceId and formData are read by almost every method. Several fragment
 * methods read nullable flags on formData through .Value, so those flags must be set before the
 * methods run, or they throw InvalidOperationException. PostConstructFormData fills formData, and
 * SaveFormDataToSessionVariable stores it.
 */
using E_Forms.Infrastructure;
using FormsModel.SharedContracts;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using WebCommonCtrls;
using WebCommonCtrls.XML_Extensions;

namespace E_Forms.Classes
{
	/// <summary>
	/// Form generator class that generate the HTML of the input form based on session information
	/// </summary>
	public partial class FormGenerator
	{
		/// <summary>
		/// Returns normally unless payment is enabled and the browser reports as IE with major
		/// version 9 or lower; in that case it always throws. The error code depends on the Trident
		/// token: with "Trident/7.0" and "MSIE 7.0" both in the user agent, the version parses to 7
		/// (at least 6), so the Edge compatibility error is thrown. Any other old-IE agent gets the
		/// IE compatibility error.
		/// </summary>
		protected void IsVersionGreaterThanIE9(bool enablePayment)
		{
			HttpRequest request = HttpContext.Current.Request;

			//Viewing information in allowed browsers (IE > 9, Chrome, Firefox, Opera, Safari)
			if (enablePayment && request.Browser.Browser == "IE" && request.Browser.MajorVersion <= 9)
			{
				//Identify Trident\ versions sent from browsers
				string expression = @"Trident\/(\d+)";
				Match match = Regex.Match(request.UserAgent, expression);

				// Stays 0 when the regex does not match; TryParse overwrites it only on a
				// successful parse.
				int version = 0;

				//Microsoft Edge UserAgent = Trident/6.0, so we need to check if the browser is able to process if it's the edge browser
				if (match.Success && int.TryParse(match.Groups[1].Value, out version) && version >= 6
					&& request.UserAgent.Contains("MSIE 7.0"))
				{
					throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.EDGE_BROWSER_COMPATIBILITY);
				}
				else
				{
					//Display Exception for unsupported browsers
					throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.IE_BROWSER_COMPATIBILITY);
				}
			}
		}

		/// <summary>
		/// Correct the config when payment is enabled, check if payment configurations are valid
		/// </summary>
		/// <param name="enablePayment"></param>
		protected void CorrectPaymentConfig(ref bool enablePayment)
		{
			// enablePayment is passed by ref, so the caller's flag is switched off here when the
			// selected gateway is not valid. int.Parse throws FormatException if
			// selectedPaymentGateway is not a whole number.
			if (enablePayment)
			{
				int pgId = int.Parse(formData.selectedPaymentGateway);
				if (!FormsAppContext.Current.OptionRepository.GetPaymentGateway(pgId).IsValid)
				{
					enablePayment = false;
				}
			}

			//Disable payment on the UI when the user's sid is not the same as the task owner sid
			if (enablePayment && !string.IsNullOrEmpty(_routingResumeId))
			{
				var workerInstanceToResume = FormsAppContext.Current.WorkerInstanceToResumeRepository.GetandVerifyWorkerInstanceToResume(_routingResumeId, LogonUser.user_id, out LFFormsException ifa);
				// Only the task owner may pay on a resumed task: a missing owner snapshot, or a
				// sid that differs from the logged-on user's, turns payment off.
				if(workerInstanceToResume.task_owner_snapshot == null || workerInstanceToResume.task_owner_snapshot.sid != LogonUser.sid)
				{
					enablePayment = false;
				}
			}
		}

			/// <summary>
			/// Retrieve auto populated fields using common token
			/// </summary>
			protected void RetrieveAutoPopulatedFields()
		{
			// if loading from a workflow task and not running in lock mode
			if (!_isLockMode && _routingInstanceId != 0)
			{
				// Loads the form's lookup rules for token type "U" and skips none; only runs for a
				// workflow instance outside lock mode.
				var LookupRules = FormsAppContext.Current.LookUpRuleRepository.GetLookUpRulesByFormIdAndTokenType(_formId, "U", false);
				// When no rules are found, _autoPopulatedCurrentUser is left unchanged rather than
				// set to an empty list.
				if (LookupRules.Count() != 0)
				{
					// populate fields using current user auto populated token
					_autoPopulatedCurrentUser = LookupRules.SelectMany(sm => sm.cf_field_column_mapping.OfType<QuaraZo.EntityModels.cf_lookup_populated_fields>()).Select(s => ((QuaraZo.EntityModels.cf_field_column_mapping)s).cf_fields.field_id).ToList();
				}
			}
		}

		/// <summary>
		/// Convert tokens using previous submission for user defined variables
		/// </summary>
		protected void ConvertTokensInternal()
		{
			// The submission user drives tokens only when a submission exists and this is not the
			// first submission page; otherwise the retained user token is used.
			TokenUserToUse tokenUser = IsFirstSubmissionPage() || _submission == null ? TokenUserToUse.RetainUserToken : TokenUserToUse.SubmissionUser;
			//Convert tokens using existing submission or last current routing xml
			//Get instance data's user defined variable to save to db if it is not editing mode
			if (!_isEditingMode)
			{
				// Without a submission the routing XML is converted with the retained user token;
				// with one, _previousXml is converted with tokenUser. Editing mode skips
				// conversion entirely.
				ConvertTokens(_submission == null ? _routingXml : _previousXml, _submission == null ? TokenUserToUse.RetainUserToken : tokenUser);
			}
		}

		/// <summary>
		/// Construct form data object that will be used in the front end
		/// </summary>
		protected void PostConstructFormData()
		{
			//Construct form data object that will be used in the front end
			if (_submission != null && _submission.action == FormsResource.Properties.NoTranslate.STR_XPATH_ACTION_SAVE  && _submission.prev_submission_id.HasValue)
			{
				// A saved submission that links to an earlier one passes that id straight through.
				formData.prev_submission_id = _submission.prev_submission_id;
			}
			else
			{
				// A null _routingXml leaves prevSubmitIdNode null, so prev_submission_id is then
				// left as it was.
				XmlNode prevSubmitIdNode = _routingXml == null ? _routingXml : _routingXml.SelectSingleNode("dataset/_submission_id");
				if (prevSubmitIdNode != null)
				{
					// int.Parse throws if the node text is not an integer.
					formData.prev_submission_id = int.Parse(prevSubmitIdNode.InnerText);
				}
			}
			// 0 marks a form with no submission yet.
			formData.submitid = _submission == null ? 0 : _submission.submission_id;
			formData.formid = _formId;
			formData.xstep = _wfStepNum;
			formData.stepName = _routingStepName;
			formData.IsLocked = _isLockMode;
			formData.processId = _processId;
			formData.routingInstanceId = _routingInstanceId;
			formData.workerInstanceId = _workerInstanceId;
			formData.routingResumeId = _routingResumeId;
			formData.formTitle = (string)_defaultFormSettings["title"];
			formData.cachedReadonlyFields = _fieldsReadonly;
			// Builds a second dictionary with the same keys as cachedReadonlyFields, each value
			// wrapped in a new FieldValue.
			formData.readonlyFields = formData.cachedReadonlyFields.ToDictionary(k => k.Key, v => new FieldValue(v.Value));
			formData.Timezone = _timezone;
			formData.RedirectUrl = _redirectUrl;
			formData.FormMode = (int)_formMode;
			// Prefers the XML without retained data; when it is null, _routingXml is used and must
			// then be non-null.
			formData.XDocumentSeenByUser = _routingXmlWithoutRetainData == null ? _routingXml.ToXDocument().ToString() : _routingXmlWithoutRetainData.ToXDocument().ToString();
		}

		/// <summary>
		/// Save form data to FormDataset and store it in session variable using FormDataValues.AddFormDataValues
		/// </summary>
		protected void SaveFormDataToSessionVariable()
		{
			// A completed form being viewed (see IsViewingCompletedForm) writes nothing to
			// session.
			if (!IsViewingCompletedForm())
			{
				if (_formMode == FormSetting.Mode.ModernForm)
				{
					// Modern forms do not keep the XML snapshot in the session copy.
					formData.XDocumentSeenByUser = null;
				}
				// The final argument is true only for the submission link and public process link
				// modes.
				SessionVariables.Get(UniqueId, _Identity).FormDataValues.AddFormDataValues(UniqueId, formData,
					_formMode == FormSetting.Mode.FormSubmissionLinkMode || _formMode == FormSetting.Mode.PublicProcessLinkMode);
			}
		}

		/// <summary>
		/// Returns "" when drafts are not allowed; otherwise it returns a Bootstrap modal with id
		/// draftPage, a visible draft button and a hidden Save button. isDraftAllowed must be set,
		/// because .Value throws on null.
		/// </summary>
		internal string GetDraftHtml()
		{
			if (formData.isDraftAllowed.Value)
			{
				StringBuilder sb = new StringBuilder();
				sb.Append(@"<div class='modal fade' id='draftPage' tabindex='-1' role='dialog' aria-labelledby='myModalLabel'><div class='modal-dialog'><div class='modal-content'>");
				sb.Append(string.Format(@"<div class='modal-header'><button type='button' aria-label='"+ FormsResource.Properties.Resources.STR_BTN_CLOSE + "' title='"+ FormsResource.Properties.Resources.STR_BTN_CLOSE + "' class='lfm-icon-button' data-dismiss='modal'><svg class='lf-icon'><use xlink:href='" + _rootUrl + "/img/lf.svg?v={0}#bigclose'></use></svg></button><div class='modal-title' id='myModalLabel'>{1}</div></div>", InstallProperty.CurrentVersion, FormsResource.Properties.Resources.STR_TITLE_SAVE_DRAFT));
				sb.Append(@"<div class='modal-body'>");
				// Both values are HTML-encoded before being placed into attribute values and spans
				// below.
				string name = HttpUtility.HtmlEncode(GetDraftName());
				string email = HttpUtility.HtmlEncode(GetDraftEmail());
				// Anonymous users see the e-mail/password help when there is no submission yet, or
				// only the not-verified help when resuming one.
				if (!_isUserAuthenticated)
				{
					string helpHtml;
					if (_submission == null)
					{
						helpHtml = string.Format(FormsResource.Properties.Resources.STR_SAVE_AS_DRAFT_EMAILPASSWORD, FormsResource.Properties.Resources.STR_SAVE_AS_DRAFT_HELP_NOTVER);
					}
					else
					{
						helpHtml = FormsResource.Properties.Resources.STR_SAVE_AS_DRAFT_HELP_NOTVER;
					}
					sb.Append(string.Format(@"<div class='form-group'>{0}</div>", helpHtml));
				}
				else
				{
					string helpHtml;
					// Authenticated help text: the plain verified message when the user has no
					// e-mail, otherwise that message formatted into the no-email resource.
					if (string.IsNullOrEmpty(email))
					{
						helpHtml = FormsResource.Properties.Resources.STR_SAVE_AS_DRAFT_HELP_VER;
					}
					else
					{
						helpHtml = string.Format(FormsResource.Properties.Resources.STR_SAVE_AS_DRAFT_HELP_VER_NOEMAIL, FormsResource.Properties.Resources.STR_SAVE_AS_DRAFT_HELP_VER);
					}
					sb.Append(string.Format(@"<div class='form-group'>{0}</div>", helpHtml));
				}
				// Input fields are shown to authenticated users, and to anonymous users only when
				// no submission exists yet. An anonymous user resuming a draft only sees the
				// stored e-mail as text (else branch).
				if (_isUserAuthenticated || _submission == null)
				{
					if (_isUserAuthenticated)
					{
						sb.Append(string.Format(@"<div class='form-group'><label for='tfa_draftname' class='control-label saveresumeinfo'>{0}</label><div><input class='form-control saveresumeinfo name' data-validate='parsley' maxlength='50' id='tfa_draftname' name='tfa_draftname' autocomplete='off' type='text' data-parsley-trigger='change' required='required' data-parsley-minlength='1' minlength='1' value='{1}' onfocus='this.value=this.value'/></div></div>", FormsResource.Properties.Resources.STR_SPECIFY_DRAFT_NAME, name));
						// For a new submission the e-mail field holds the logon e-mail token text
						// instead of the encoded address.
						sb.Append(string.Format(@"<div class='form-group'><label for='tfa_emailadd' class='control-label saveresumeinfo'>{0}</label><div><input class='form-control saveresumeinfo email lf-no-validate' data-validate='parsley' maxlength='50' id='tfa_emailadd' name='tfa_emailadd' autocomplete='off' type='email' data-parsley-trigger='keyup' value='{1}' /></div></div>", FormsResource.Properties.Resources.STR_SPECIFY_EMAIL, _submission == null ? FormsResource.Properties.NoTranslate.STR_TOKEN_LOGON_EMAIL : email));
					}
					else
					{
						sb.Append(string.Format(@"<div class='form-group'><label for='tfa_emailadd' class='control-label saveresumeinfo'>{0}</label><div><input class='form-control saveresumeinfo email lf-no-validate' data-validate='parsley' maxlength='50' id='tfa_emailadd' name='tfa_emailadd' autocomplete='off' type='email' data-parsley-trigger='keyup' value='{1}' /></div></div>", FormsResource.Properties.Resources.STR_SPECIFY_EMAIL, FormsResource.Properties.NoTranslate.STR_TOKEN_LOGON_EMAIL));
						// The confirm e-mail field is added only when
						// enableConfirmEmailForPublicDraft is true; parsley checks that it equals
						// #tfa_emailadd.
						if (formData.enableConfirmEmailForPublicDraft.Value)
						{
							sb.Append(string.Format(@"<div class='form-group'><label for='tfa_confirmemail' class='control-label saveresumeinfo'>{0}</label><div><input class='form-control saveresumeinfo confirmemail lf-no-validate' data-validate='parsley' maxlength='50' id='tfa_confirmemail' name='tfa_confirmemail' autocomplete='off' type='email' data-parsley-minlength='1' data-parsley-equalto='#tfa_emailadd' data-parsley-trigger='keyup' data-parsley-equalto-message='{1}' data-parsley-required-message='{2}' value='' /></div></div>", FormsResource.Properties.Resources.STR_SPECIFY_EMAIL_CONFIRM, FormsResource.Properties.Resources.ERR_EMAIL_NOT_MATCH, FormsResource.Properties.Resources.ERR_EMAIL_NOT_ENTERED));
						}
						// The password and confirm fields are always added for anonymous
						// first-time drafts; the confirm field uses the custom parsley equal-to
						// check against #tfa_password.
						sb.Append(string.Format(@"<div class='form-group'><label for='tfa_password' class='control-label saveresumeinfo'>{0}</label><div><input id='tfa_password' class='form-control saveresumeinfo' data-validate='parsley' maxlength='50' data-parsley-trigger='blur' name='tfa_password' type='password' autocomplete='off' value='' /></div></div>", FormsResource.Properties.Resources.STR_CREATE_PASSWORD));
						sb.Append(string.Format(@"<div class='form-group'><label for='tfa_confirm_password' class='control-label saveresumeinfo'>{0}</label><div><input class='form-control saveresumeinfo' data-validate='parsley' maxlength='50' id='tfa_confirm_password' name='tfa_confirm_password' type='password' autocomplete='off' value='' data-parsley-customequalto='#tfa_password' data-parsley-trigger='blur keyup' data-parsley-customequalto-message='{1}' /></div></div>", FormsResource.Properties.Resources.STR_CONFIRM_PASSWORD, FormsResource.Properties.Resources.ERR_PWD_NOT_MATCH));
					}
				}
				else
				{
					sb.Append(string.Format(@"<div class='form-group'><label>{0}:</label><span style='margin-left:20px'>{1}</span></div>", FormsResource.Properties.Resources.STR_SPECIFY_EMAIL, email));
				}
				sb.Append("</div>");
				// The save button carries the save-draft action value in its name='action'
				// attribute.
				sb.Append(string.Format(@"<div class='modal-footer'><div class='pull-right'><button type='button' class='btn btn-primary form-ui-valid user-success' name='action' value='" + FormsResource.Properties.NoTranslate.STR_XPATH_ACTION_SAVE_DRAFT + "'>{0}</button><button type='button' class='btn btn-default' data-dismiss='modal'>{1}</button></div></div>", FormsResource.Properties.Resources.STR_BTN_SAVE, FormsResource.Properties.Resources.STR_BTN_CANCEL));

				sb.Append("</div></div></div>");

				// Outside ModernForm mode the draft button opens #draftPage through data-target;
				// in ModernForm mode that attribute is left out.
				string additionalTag = _formMode == FormSetting.Mode.ModernForm ? "" : "data-target='#draftPage'" ;
				sb.Append(string.Format(@"<div class='btn-wrapper'><input type='submit' class='action-btn btn-default draft-btn' data-toggle='modal' data-backdrop='static' onclick= 'return false;' {0} value='{1}'></input></div>", additionalTag, FormsResource.Properties.Resources.STR_BTN_SAVE_AS_DRAFT));
				// The hidden Save button uses formnovalidate, so a plain save can submit without
				// field validation.
				sb.Append(@"<button style='display:none' formnovalidate='formnovalidate' type='submit' name='action' class='action-btn Save' value='" + FormsResource.Properties.NoTranslate.STR_XPATH_ACTION_SAVE + "'>" + FormsResource.Properties.Resources.STR_BTN_SAVE + "</button>");

				return sb.ToString();
			}
			return "";
		}

		internal string GetDraftName(bool escapeApos = false)
		{
			// Uses the submission's draft_name, or else the first 50 characters of the process
			// name to match the 50-character input limit. For example, a 70-character name is cut
			// to 50 and a 20-character name is kept whole.
			string name = ((cf_form_submissions)_submission) != null ? ((cf_form_submissions)_submission).draft_name : _processName.Substring(0, Math.Min(_processName.Length, 50));
			if (name != null && escapeApos)
			{
				// Apostrophes become &apos; only when the caller asks, for example "Bob's" becomes
				// "Bob&apos;s".
				return name.Replace("'", "&apos;");
			}
			return name;
		}
		internal string GetDraftEmail()
		{
			// Anonymous users get the stored draft e-mail, or an empty string when there is no
			// submission; authenticated users always get their logon e-mail.
			if (!_isUserAuthenticated)
			{
				return _submission == null ? string.Empty : ((cf_form_submissions)_submission).draft_email;
			}
			return LogonUser.email;
		}

		internal string GenerateHoneypotCaptcha()
		{
			if (formData.isHoneypotCaptchaNeeded.Value)
			{
				// The wrapper class is "honey" plus a fresh 10-character id on every call, so the
				// class name changes between renders while the input name stays __validator.
				string rnd = "honey" + new RandomStringGenerator().GenerateId(10);
				StringBuilder sb = new StringBuilder();
				sb.Append("<div class='" + rnd + "' style='display:none'><span>" + FormsResource.Properties.Resources.STR_LEAVEEMPTY + "</span><input type='text' name='__validator' aria-label='__validator' /></div>");
				return sb.ToString();
			}
			return "";
		}

		internal string GetPaymentHtml(bool isUserTask = false)
		{
			// Renders only for a top-level form (no routing instance) with payment enabled and a
			// gateway selected, unless isUserTask forces it.
			if ((_routingInstanceId == 0 && formData.enablePayment.Value && formData.selectedPaymentGateway != null) || isUserTask)
			{
				int selectedPaymentGatewayId = int.Parse(formData.selectedPaymentGateway);
				payment_gateway pg = FormsAppContext.Current.OptionRepository.GetPaymentGateway(selectedPaymentGatewayId);
				QuaraZo.EntityModels.PaymentGateway gatewayType = pg.gateway_type;
				if (pg.IsValid)
				{
					if (_defaultFormSettings != null)
					{
						// Settings are copied only when _defaultFormSettings exists; otherwise
						// formData keeps its earlier payment values.
						formData.btntxt = (string)_defaultFormSettings["btntxt"];
						//Ensure that paymentAmount is valid as paymentAmount can be an integer (imported from old forms)
						formData._paymentAmount = _defaultFormSettings.ContainsKey("paymentAmount") ? _defaultFormSettings["paymentAmount"].ToString() : decimal.Zero.ToString();
						//(imported form may to not have payment amount variable)
						if (_defaultFormSettings.ContainsKey("paymentAmountVariable"))
						{
							formData.paymentAmountVariable = (int)_defaultFormSettings["paymentAmountVariable"];
						}
						else
						{
							formData.paymentAmountVariable = null;
						}
						// -1 marks that no field triggers the payment amount.
						formData.triggerFieldId = _defaultFormSettings.ContainsKey("paymentAmountField") ? (int)_defaultFormSettings["paymentAmountField"] : -1;
					}

					decimal correctedPaymentAmount;
					// Only digits and a decimal point are accepted, so "12.50" parses to 12.50,
					// while "-5" or "1,000" fail and leave the amount at 0. The amount is then
					// formatted for the gateway's upper-cased currency code and stored back as an
					// invariant string.
					decimal.TryParse(string.Format(CultureInfo.InvariantCulture, "{0}", formData._paymentAmount), NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo, out correctedPaymentAmount);
					formData._paymentAmount = PayPalBraintreeStatusUtil.FormatAmountInput(correctedPaymentAmount, pg.currency.ToString().ToUpper()).ToString(CultureInfo.InvariantCulture);

					string paymentFormHtml = "";
					if (gatewayType == QuaraZo.EntityModels.PaymentGateway.Braintree)
					{
						try
						{
							// The private key is stored encrypted and is decrypted only when
							// handed to the gateway setup.
							PayPalBraintreeGateway.SetPayPalBraintreeGateway(pg.is_sandbox, pg.merchant_id, pg.public_key, LFEncryptionProvider.Decrypt(pg.private_key));
							//Send transaction information for Braintree. We do not use billing information as PayPal data is often empty and does not match our field mapping
							BraintreePaymentBuildInfo input = new BraintreePaymentBuildInfo()
							{
								isSecureConnection = _isSecureConnection,
								isSandBoxAPI = pg.is_sandbox,
								triggerFieldId = formData.triggerFieldId.Value,
								paymentAmount = correctedPaymentAmount,
								paymentCurrency = pg.currency.ToString(),
								buttonText = formData.btntxt.ToString(),
								isLockMode = _isLockMode
							};
							PayPalBraintreeForm f = new PayPalBraintreeForm();
							paymentFormHtml = f.GeneratePayPalForm(input, resourceDI);
						}
						catch (Exception ex)
						{
							// Any failure in this block, setup or HTML build, is rethrown as one
							// of two codes: a message of exactly "AuthenticationException" maps to
							// the merchant-id error, and anything else maps to the Braintree
							// config error.
							FormsErrorCode errorCode = ex.Message.ToString().Equals("AuthenticationException") ? FormsErrorCode.INCORRECT_MERCHANTID : FormsErrorCode.PAYPAL_BRAINTREE_CONFIG_ERR;
							throw LFFormsExceptionFactory.Current.NewExceptionToLog(errorCode);
						}
					}

					else if (gatewayType == QuaraZo.EntityModels.PaymentGateway.AuthorizeNet)
					{
						// Authorize.Net forms are refused over a non-secure connection before any
						// credentials are used.
						if (!_isSecureConnection)
						{
							throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.AUTHORIZENET_SCHEME_INVALID);
						}
						AuthorizeNetGateWay.SetAuthorizeNetMerchantAuthentication(pg.is_sandbox, pg.merchant_id, pg.api_login_key, LFEncryptionProvider.Decrypt(pg.transaction_key));
						// The keys are checked against the gateway after authentication is set; a
						// failed check is reported as an incorrect merchant id.
						if (!AuthorizeNetTransaction.VerifyAPIKeys())
						{
							throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.INCORRECT_MERCHANTID);
						}

						AuthorizeNetPaymentBuildInfo input = new AuthorizeNetPaymentBuildInfo()
						{
							isSandBoxAPI = pg.is_sandbox,
							triggerFieldId = formData.triggerFieldId.Value,
							paymentAmount = correctedPaymentAmount,
							paymentCurrency = pg.currency.ToString(),
							optCardCode = pg.opt_card_code ?? false,
							optBillingInfo = new AuthorizePaymentFormBuildAddressInfo()
							{
								optZipCode = pg.opt_zip_code ?? false,
								optFullName = pg.opt_full_name ?? false,
								optCompany = pg.opt_b_company ?? false,
								optAddress = pg.opt_b_address ?? false,
								optCity = pg.opt_b_city ?? false,
								optState = pg.opt_b_state ?? false,
								optCountry = pg.opt_b_country ?? false,
								optPhone = pg.opt_b_phone ?? false,
								optFax = pg.opt_b_fax ?? false,
								optEmail = pg.opt_b_email ?? false,
								optCustomerId = pg.opt_b_customer_id ?? false
							},
							publicKey = pg.public_key,
							apiLoginKey = pg.api_login_key,
							isLockMode = _isLockMode
						};
						AuthorizeNetForm f = new AuthorizeNetForm();
						paymentFormHtml = f.GeneratePaymentForm(input, resourceDI);
					}
					string exitButton = "<button type='button' title='"+ FormsResource.Properties.Resources.STR_BTN_CLOSE + "' class='lfm-icon-button' data-dismiss='modal' aria-hidden='true'><svg class='lf-icon'><use xlink:href='" + _rootUrl + "/img/lf.svg?v=" + InstallProperty.CurrentVersion + "#bigclose'></use></svg></button>";
					// Gateway HTML carries a literal "{0}" that is swapped for the close button.
					// Replace is used instead of string.Format, so other braces in the markup stay
					// as they are. An unknown gateway type leaves the HTML empty, and "" is
					// returned.
					return paymentFormHtml.Replace("{0}", exitButton);
				}
				else
				{
					// An invalid gateway clears the payment flags on formData, so later readers
					// treat payment as off.
					formData.enablePayment = false;
					formData.selectedPaymentGateway = "";
					return "";
				}
			}
			else
			{
				return "";
			}
		}

		/// <summary>
		/// init skips the isReCaptchaNeeded check, so the keys can be tested before that flag is
		/// set. The result is true only when both the site and secret key settings are non-empty.
		/// </summary>
		internal bool IsSingleClickReCaptcha(bool init = false)
		{ 
			if (!init && !formData.isReCaptchaNeeded.Value) 
			{
				return false;
			}
			var siteKey = cf_settings.GetRecaptchaSiteKey(FormsAppContext.Current);
			var secretKey = cf_settings.GetRecaptchaSecretKey(FormsAppContext.Current);

			// The site key setting goes into privateKey and the secret key setting into publicKey;
			// a missing setting becomes an empty string.
			var privateKey = siteKey == null ? string.Empty : siteKey.setting;
			var publicKey = secretKey == null ? string.Empty : secretKey.setting;

			return (!string.IsNullOrEmpty(privateKey) && !string.IsNullOrEmpty(publicKey));
		}

		// Currently, google only have single click ReCAPTCHA
		internal string GetReCaptcha(bool IsFriendlyName = false)
		{
			if (formData.isReCaptchaNeeded.Value)
			{
				var siteKey = cf_settings.GetRecaptchaSiteKey(FormsAppContext.Current);
				var secretKey = cf_settings.GetRecaptchaSecretKey(FormsAppContext.Current);
				// Escapes backslash first, then single and double quotes, so the added backslashes
				// are not doubled again; a'b becomes a\'b.
				var privateKey = siteKey == null ? string.Empty : siteKey.setting.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"");
				var publicKey = secretKey == null ? string.Empty : secretKey.setting;

				if (string.IsNullOrEmpty(privateKey) || string.IsNullOrEmpty(publicKey))
				{
					return "";
				}
				
				return GenerateSingleClickReCaptcha(privateKey, IsFriendlyName);
			}
			return "";
		}

		protected string GetReCaptchaSiteKey()
		{
			// Modern forms in ModernForm mode get the site key even when reCAPTCHA is not flagged
			// as needed.
			if (formData.isReCaptchaNeeded.Value || (_isModernForm && _formMode == FormSetting.Mode.ModernForm))
			{
				var siteKey = cf_settings.GetRecaptchaSiteKey(FormsAppContext.Current);
				var secretKey = cf_settings.GetRecaptchaSecretKey(FormsAppContext.Current);
				var privateKey = siteKey == null ? string.Empty : siteKey.setting.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"");
				var publicKey = secretKey == null ? string.Empty : secretKey.setting;

				if (string.IsNullOrEmpty(privateKey) || string.IsNullOrEmpty(publicKey))
				{
					return "";
				}
				return privateKey;
			}
			return "";
		}

		/// <summary>
		/// Write to cache file after submiting form
		/// </summary>
		/// <param name="html">submitted html</param>
		private void WriteToCacheFile(string html, bool force)
		{
			try
			{
				// The cache file sits under Partials/Cache in the application base directory. Its
				// name joins unique id, form id and locale, for example id 12 with locale "en"
				// gives the unique id followed by "12en.html".
				string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Partials", "Cache");
				// actual cache file
				string cacheFile = Path.Combine(dir, _formUniqueId + _formId.ToString() + _locale + ".html");

				// CreateDirectory does nothing when the folder already exists.
				Directory.CreateDirectory(dir);

				// Without force an existing cache file is kept; with force it is overwritten.
				if (force || !File.Exists(cacheFile))
				{
					File.WriteAllText(cacheFile, html);
				}
			}
			catch
			{

			}
		}
		/// <summary>
		/// Generate string html for pagination option
		/// </summary>
		/// <returns></returns>
		private string GenPagination()
		{
			//Do not show pagination at Lock Mode and Submission edit mode
			if (_isLockMode || _formMode == FormSetting.Mode.SubmissionEdit)
			{
				// Returns no pagination markup in lock mode or when editing a submission.
				return "";
			}

			StringBuilder html = new StringBuilder();
			//Get Pagebreak fields
			List<QuaraZo.Api.DataContract.Field> pagebreaks = ((List<QuaraZo.Api.DataContract.Field>)_form.Fields).FindAll(delegate (QuaraZo.Api.DataContract.Field e) { return e.Type == "pagebreak"; });

			//Hide pagination when there are less than 2 pagebreaks
			if (pagebreaks.Count() < 2)
			{
				// Fewer than two page breaks yields no pagination.
				return "";
			}

			// Styles 0 and 1 share a tab list, 2 and 3 share a dropdown, 4 renders an empty
			// progress bar skeleton, and any other value yields "".
			switch (_paginationStyle)
			{
				//Horizontal (default)
				//Vertical
				case 0:
				case 1:
					html.Append("<ul class=\"cf-pagination-tabs\">");
					foreach (QuaraZo.Api.DataContract.Field field in pagebreaks)
					{
						// Page references are "q" plus the field id, so field 7 becomes q7.
						html.Append(string.Format("<li page=\"q{0}\"><a href=\"javascript:void(0)\">{1}</a></li>", field.FieldId, field.Label));
					}

					html.Append("</ul>");
					break;
				//Horizontal page labels
				//Vertical page lables
				case 2:
				case 3:
					html.Append("<select class=\"cf-pagination-dropdown\">");
					foreach (QuaraZo.Api.DataContract.Field field in pagebreaks)
					{
						html.Append(string.Format("<option value=\"q{0}\">{1}</option>", field.FieldId, field.Label));
					}
					html.Append("</select>");
					break;
				//Progress bar
				case 4:
					html.Append("<div class=\"cf-pagination-progress-bar\">");
					html.Append("<div class=\"cf-pagination-bar--title\"></div>");
					html.Append("<div class=\"cf-pagination-bar\">");
					html.Append("<div class=\"cf-pagination-bar--completed\"></div>");
					html.Append("</div>");
					html.Append("<div class=\"cf-pagination-bar--indicator\"></div>");
					html.Append("</div>");
					break;
				default:
					return "";
			}
			return html.ToString();
		}

		private bool IsViewingCompletedForm()
		{
			// A completed form is being viewed when there is a routing instance, no resume id, and
			// the mode is not public process link.
			return _routingResumeId == null &&
				_formMode != FormSetting.Mode.PublicProcessLinkMode &&
				_routingInstanceId != 0;
		}

		/// <summary>
		/// Tests the pattern by running it against an empty string. An invalid pattern makes Regex
		/// throw, and the catch turns that into false; a null or empty pattern also returns false.
		/// </summary>
		private bool IsRegularExpressionValid(string pattern)
		{
			try
			{
				if (!string.IsNullOrEmpty(pattern))
				{
					Match match = Regex.Match("", pattern);
					return true;
				}
			}
			catch { }
			return false;
		}
	}
}
