/*
 * Builds everything a modern forms viewer needs to render one form: field values, repeatable-row
 * templates, read-only bookkeeping, tokens, formulas, theme, action buttons and payment setup, all
 * returned by GetFormsInfo. After initializing the FormGenerator base and loading the form,
 * GetFormsInfo walks the base class's token stream with GetToken and SeekIndex. It dispatches
 * tokens by their Type string to builders that write into a shared dictionary. Tables and
 * collections replay their child tokens once per row and again with suffix (0) for templates. The
 * private fields carry results between these steps, so the builders rely on state set up earlier
 * in the same call.
 */
using QuaraZo.Api.DataContract;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using static QuaraZo.CommonUtils.LicenseFeatures;
using QuaraZo.EntityModels;
using QuaraZo.Routing;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using Microsoft.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Web;
using System.Web.Mvc;
using FormsModel.SharedContracts;
using QuaraZo.SharedServices;
using System.Web.Configuration;
using System.Data.Entity;
using System.Web.Services;
using System.Web.Security;
using System.Net.Http;
using System.Threading;
using System.Globalization;
using WebCommonCtrls;
using E_Forms.Infrastructure;
using QuaraZo.FormsModel.AttributeTokens;

namespace E_Forms.Classes
{
	/// <summary>
	/// Form generator for the modern viewer; the constructor only stores the settings and sets the
	/// modern flag, and all loading and building happens in GetFormsInfo.
	/// </summary>
	public class ModernFormDataProvider : FormGenerator
	{
		/// <summary>
		/// Stored date and time values are parsed with these invariant-culture patterns first and
		/// re-emitted in them whenever parsing succeeds, so the viewer gets one fixed format
		/// whatever the server culture.
		/// </summary>
		private static readonly string DefaultDateFormat = "yyyy-MM-dd";
		private static readonly string DefaultTimeFormat = "HH:mm:ss";
		private static readonly string DefaultDateTimeFormat = "yyyy-MM-dd HH:mm:ss";
		/// <summary>
		/// Deserializer for the step DefinitionJson read in ConstructPaymentForPreview.
		/// </summary>
		private WebCommonCtrls.IJsonSerialization jsonSer = new WebCommonCtrls.DataContractJsonSerialization();
		private FormsModel.SharedContracts.FormSetting _formSetting;
		/// <summary>
		/// Field values keyed as Field plus the id, with a row suffix inside tables and
		/// collections, e.g. Field12(3) for field 12 in row 3.
		/// </summary>
		private Dictionary<string, FieldDataElement> _fieldData;
		/// <summary>
		/// Template entries built with suffix (0), one set per field inside each table or
		/// collection.
		/// </summary>
		private Dictionary<string, FieldDataElement> _repeatTemplateData;
		/// <summary>
		/// FieldId of each table or collection that has a SubLabel, mapped to that SubLabel.
		/// </summary>
		private Dictionary<string, string> _repeatableFieldsSetting;
		private bool _recaptchaEnabled;
		/// <summary>
		/// Read-only field id, row suffix included, mapped to its token default value; the template
		/// cases with suffix (0) go to _readOnlyRepeatableElementDefaultData instead, keyed by bare
		/// FieldId.
		/// </summary>
		private Dictionary<string, string> _readOnlyFieldsTrace;
		private Dictionary<string, string> _readOnlyRepeatableElementDefaultData;
		private ReadOnlyFormFieldSet _readOnlyFormFieldSet;
		/// <summary>
		/// FieldId of each field inside a table or collection mapped to its backend row count, or 0
		/// when its attribute is absent from the XML; filled with Dictionary.Add, so each FieldId
		/// can be recorded only once.
		/// </summary>
		private Dictionary<int, int> _backendRowCountForXml;
		private bool _enableActionButtons;
		private PaymentGateway _paymentGatewayType;
		private WebCommonCtrls.AuthorizeNetPaymentBuildInfo _authorizePaymentFormInfo;
		private WebCommonCtrls.BraintreePaymentBuildInfo _braintreePaymentFormInfo;
		private ModernFormStepInfo _stepInfo;
		private BusinessProcessDC _bpProcessInfo;
		/// <summary>
		/// StepId of each payment-collecting step mapped to its gateway build info; filled only in
		/// ExternalPage mode.
		/// </summary>
		private Dictionary<int, WebCommonCtrls.PaymentBuildInfo> _preveiwStepPaymentInfo;

		public ModernFormDataProvider(FormsModel.SharedContracts.FormSetting formSetting)
		{
			_formSetting = formSetting;
			// Flag on the base class; the settings themselves are applied only when GetFormsInfo
			// calls Initialize.
			_isModernForm = true;
		}

		/// <summary>
		/// prevXml and retainCollection go to Initialize and ConstructRoutingXml; the returned
		/// object bundles field data, templates, read-only traces and the chosen payment, step and
		/// process setup.
		/// </summary>
		public ModernFormsInfo GetFormsInfo(bool prevXml, NameValueCollection retainCollection)
		{
			// Initialize comes first and receives the settings, previous-XML flag and retained
			// values; the result dictionaries are then recreated, so field data from an earlier
			// call on the same instance does not carry over.
			this.Initialize(_formSetting, prevXml, retainCollection);
			_fieldData = new Dictionary<string, FieldDataElement>();
			_repeatTemplateData = new Dictionary<string, FieldDataElement>();
			_repeatableFieldsSetting = new Dictionary<string, string>();
			_readOnlyFieldsTrace = new Dictionary<string, string>();
			_readOnlyRepeatableElementDefaultData = new Dictionary<string, string>();
			_readOnlyFormFieldSet = new ReadOnlyFormFieldSet();
			_backendRowCountForXml = new Dictionary<int, int>();
			_form.GetDataFromDb(isRequiredInitAttachmentCount: true, isRequiredInitAllSections: true, isRequiredInitCommonNavigations: true);
			// Every backslash in each formula's parsed expression is doubled in place, e.g. a\b
			// becomes a\\b; this changes the loaded Formula objects that ConstructFormulaData
			// later serializes.
			_form.Formulas.ForEach(delegate (Formula f)
			{
				f.ParsedExpression = f.ParsedExpression.Replace("\\", "\\\\");
			});

			// Settings are fetched for this form, routing instance, step and process; later steps
			// read keys such as enablePayment, btntxt, paymentAmount and paymentAmountField from
			// this dictionary.
			_defaultFormSettings = FormGenereatorHelper.GetFormSettingsAsDict(FormsAppContext.Current, _formId, _routingInstanceId, _wfStepNum, _processId, IsSingleClickReCaptcha(true));
			// Payment starts enabled only when the license has the ePayment feature and the
			// settings contain enablePayment set to true; CorrectPaymentConfig below can still
			// change it through its ref parameter, and ConstructPaymentInfo later too.
			bool isPaymentEnabled = Controllers._MasterController.GlobalLicenseFeatures.HasFeature(FeatureList.ePayment) && _defaultFormSettings.ContainsKey("enablePayment") && (bool)_defaultFormSettings["enablePayment"];

			this.PreConstructFormData(isPaymentEnabled);
			this.IsVersionGreaterThanIE9(isPaymentEnabled);
			this.CorrectPaymentConfig(ref isPaymentEnabled);

			// Routing XML construction and token conversion happen before the token walk in
			// ConstructFormInfo.
			this.ConstructRoutingXml(_formSetting, retainCollection);
			this.ConvertTokensInternal();
			// In editing mode only field data is built: reCAPTCHA is off and buttons, payment,
			// step and process info and the session save are skipped, so those result fields keep
			// their current values.
			if (_isEditingMode)
			{
				_recaptchaEnabled = false;
				ConstructFormInfo();
			}
			else
			{
				// Auto-populated fields are retrieved before the field walk, and only outside
				// editing mode.
				this.RetrieveAutoPopulatedFields();
				ConstructFormInfo();

				// Default buttons and the form's own reCAPTCHA setting apply on the first
				// submission page, on an ExternalPage, or in a UserTask whose submission action is
				// not save; every other case, such as a UserTask with no submission or a save
				// action, uses the routing button configuration with reCAPTCHA disabled.
				if (IsFirstSubmissionPage() || _formMode == FormsModel.SharedContracts.FormSetting.Mode.ExternalPage || (_formMode == FormsModel.SharedContracts.FormSetting.Mode.UserTask && _submission != null && _submission.action != FormsResource.Properties.NoTranslate.STR_XPATH_ACTION_SAVE))
				{
					_recaptchaEnabled = formData.isReCaptchaNeeded.GetValueOrDefault();
					ConstructActionButtonsByDefault();
				}
				else
				{
					// paymentInUserTask is later passed to ConstructPaymentInfo, where it makes
					// payment info get built even when a routing instance exists.
					if (isPaymentEnabled && _formSetting.FormMode != FormsModel.SharedContracts.FormSetting.Mode.ReadOnly && _formSetting.FormMode != FormsModel.SharedContracts.FormSetting.Mode.UploadOnly) // Payment info gets overridden by form attribute in ConstructFormData in old forms viewer but should not get overridden for read-only and upload as they dont have a form attribute
					{
						formData.paymentInUserTask = true;
					}
					_recaptchaEnabled = false;
					ConstructActionButtonsByConfig();
				}

				// Payment is set up after the buttons are chosen; ConstructPaymentInfo may turn
				// isPaymentEnabled off, and that final value is what IsPaymentEnabled reports.
				this.PostConstructFormData();
				this.ConstructPaymentInfo(ref isPaymentEnabled, formData.paymentInUserTask.GetValueOrDefault());
				this.ConstructStepInfo();
				// Process info is fetched only for ExternalPage and must precede
				// ConstructPaymentForPreview, which reads _bpProcessInfo.ProcessList.
				if (_formMode == FormsModel.SharedContracts.FormSetting.Mode.ExternalPage)
				{
					this.ConstructProcessInfo();
					this.ConstructPaymentForPreview();
				}
				SaveFormDataToSessionVariable();
			}

			// Token, formula, draft and theme data are computed while this object is built, after
			// all the construction above; ListReadOnlyFields carries the read-only set as a JSON
			// string, and Comment and SubmissionId are null when there is no submission.
			return new ModernFormsInfo()
			{
				Id = _formId,
				UniqId = UniqueId,
				FieldData = _fieldData,
				TokenData = this.ConstructTokenData(_formSetting.IsThumbnail),
				FormulaData = ConstructFormulaData(),
				DraftInfo = ConstructDraftInfo(),
				RepeatableTemplateDefaultData = _repeatTemplateData,
				RepeatableReadOnlyFieldsSetting = _repeatableFieldsSetting,
				FormTheme = ConstructTheme(),
				FormCustomScript = _form.Formjs,
				IsRecaptchaEnabled = _recaptchaEnabled,
				RecaptchaSiteKey = this.GetReCaptchaSiteKey(),
				IsReadOnly = CheckFormReadOnly(),
				IsDisabled = this._AllSectionsReadOnly,
				IsLocked = this._isLockMode,
				IsProcessEnabled = CheckProcessEnabled(),
				IsDraft = _form.IsDraft,
				IsDraftAllowed = formData.isDraftAllowed.GetValueOrDefault(),
				EnableConfirmEmailForPublicDraft = formData.enableConfirmEmailForPublicDraft.GetValueOrDefault(),
				AllowSaveDraftBtnForTaskReview = _allowSaveDraftBtnForTaskReview,
				EnableActionButtons = _enableActionButtons,
				ActionButtons = _actionButtons,
				EnableComment = _commentSection == HideShowDisabled.Show,
				Comment = _submission?.comment,
				ReadOnlyRepeatableElementDefaultData = _readOnlyRepeatableElementDefaultData,
				ReadOnlyFieldsTrace = _readOnlyFieldsTrace,
				ListReadOnlyFields = JsonConvert.SerializeObject(_readOnlyFormFieldSet),
				BackendRowCountFromXML = _backendRowCountForXml,
				SubmissionId = _submission?.submission_id,
				PublicUserDownloadEnabled = _isPublicUserDownloadEnabled,
				HideDownloadUrl = _hideDownloadUrl,
				BlockedFileExtension = _blockedFileExtension,
				GlobalAllowedFileExtension = _allowedFileExtension,
				GlobalMaxFileSize = _globalMaxFileSize,
				IsPaymentEnabled = isPaymentEnabled,
				PaymentGatewayType = _paymentGatewayType,
				AuthorizePaymentInfo = _authorizePaymentFormInfo,
				BrainTreePaymentInfo = _braintreePaymentFormInfo,
				StepInfo = _stepInfo,
				ProcessInfo = _bpProcessInfo,
				StepPaymentInfo = _preveiwStepPaymentInfo
			};
		}

		public string GetProcessUtcOffset()
		{
			// The process's time-zone id is resolved through TimeZoneInfo and its offset taken at
			// the current UTC instant, so daylight saving is reflected. TimeSpan.ToString gives a
			// leading minus only for negative offsets, so a plus is added otherwise: 5 hours 30
			// minutes becomes +05:30:00, while minus 5 hours stays -05:00:00.
			string utcOffset = TimeZoneInfo.FindSystemTimeZoneById(FormsAppContext.Current.BusinessProcessRepository.GetTimeZoneByProcessId(this._processId)).GetUtcOffset(DateTime.UtcNow).ToString();
			if (!utcOffset.StartsWith("-") && !utcOffset.StartsWith("+"))
			{
				utcOffset = "+" + utcOffset;
			}
			return utcOffset;
		}

		public bool GetIsUserAuthenticated()
		{
			return this._isUserAuthenticated;
		}

		#region Prepare Data for Sending
		/// <summary>
		/// Top-level walk over the token stream. Tables, geolocation groups and collections consume
		/// their nested tokens inside AddFieldData and leave _token on the closing marker, so the
		/// next GetToken continues after the container; the walk ends when GetToken leaves _token
		/// null.
		/// </summary>
		private void ConstructFormInfo()
		{
			this.GetToken();
			while (_token != null)
			{
				this.AddFieldData();
				this.GetToken();
			}
		}

		/// <summary>
		/// Handles one token. repeator is the 1-based row number inside a table or collection and 0
		/// outside them, collectionField is the enclosing container token, and extendedProps
		/// carries the container's extended properties down so they are read once per container.
		/// </summary>
		private void AddFieldData(int repeator = 0, Field collectionField = null, int storedBackendCountForField = 0, string extendedProps = null)
		{
			// Section tokens only set the read-only-section flag that AddNormalFieldData reads for
			// each following field, until section-end restores it to the all-sections value.
			if (this._token.Type == "section")
			{
				this._IsCurrentFieldInReadOnlySection = this._token.IsReadOnly || this._AllSectionsReadOnly;
				return;
			}
			else if (this._token.Type == "table")
			{
				// Extended properties are read here only when none were passed in; a table or
				// collection met inside another container reuses the outer container's properties.
				if (extendedProps == null)
				{
					extendedProps = GetExtendedProps();
				}
				AddTableData(extendedProps);
				return;
			}
			else if (this._token.Type == "collection")
			{
				if (extendedProps == null)
				{
					extendedProps = GetExtendedProps();
				}
				AddCollectionData(extendedProps);
				return;
			}
			else if (this._token.Type == "section-end")
			{
				this._IsCurrentFieldInReadOnlySection = this._AllSectionsReadOnly;
				return;
			}

			// Row 3 gives suffix (3), so field 12 is keyed Field12(3); row 0 leaves no suffix.
			string suffix = repeator > 0 ? string.Format("({0})", repeator) : string.Empty;
			Dictionary<string, string> extendedPropsDict = GetExtendedPropDictionary(extendedProps);
			AddNonContainerFieldData(suffix, collectionField, storedBackendCountForField, extendedPropsDict, ref _fieldData);
		}

		/// <summary>
		/// Geolocation tokens group ordinary child fields and are expanded here; any other token is
		/// built as a single field.
		/// </summary>
		private void AddNonContainerFieldData(string suffix, Field collectionField, int storedBackendCountForField, Dictionary<string, string> extendedPropsDict, ref Dictionary<string, FieldDataElement> dict)
		{
			if (this._token.Type == "geolocation")
			{
				AddGeolocationFieldData(suffix, storedBackendCountForField, extendedPropsDict, ref dict);
			}
			else
			{
				AddNormalFieldData(suffix, collectionField, storedBackendCountForField, extendedPropsDict, ref dict);
			}
		}

		/// <summary>
		/// Consumes the child tokens up to geolocation-end, tagging each with the geolocation
		/// token's FieldId as ParentFieldId and building it with no collection field. It stops with
		/// _token on geolocation-end, or null if the stream ends first, and the caller's next
		/// GetToken moves past it.
		/// </summary>
		private void AddGeolocationFieldData(string suffix, int storedBackendCountForField, Dictionary<string, string> extendedPropsDict, ref Dictionary<string, FieldDataElement> dict)
		{
			int startGeolocationToken = this._token.FieldId;
			this.GetToken();
			while (this._token != null && this._token.Type != "geolocation-end")
			{
				this._token.ParentFieldId = startGeolocationToken;
				this.AddNormalFieldData(suffix, null, storedBackendCountForField, extendedPropsDict, ref dict);
				this.GetToken();
			}
		}

		/// <summary>
		/// Builds one ordinary field: resolves its value, writes one or more entries into dict
		/// through the type-specific builder, then records read-only bookkeeping.
		/// </summary>
		private void AddNormalFieldData(string suffix, Field collectionField, int storedBackendCountForField, Dictionary<string, string> extendedPropsDict, ref Dictionary<string, FieldDataElement> dict)
		{
			// Row indices are parsed from the suffix only when one is present; top-level fields
			// get null.
			List<int> repeatedTableCollectionInfo = string.IsNullOrWhiteSpace(suffix) ? null : VariableXPathBuilder.Current.FieldRepeatIdParser(suffix);
			// Outside editing mode the id carries the row suffix, e.g. 12(3); in editing mode it
			// is the bare FieldId.
			string id = !_isEditingMode ? string.Format("{0}{1}", this._token.FieldId, suffix) : this._token.FieldId.ToString();
			// Lock mode and read-only sections mark the token itself read-only; that flag is
			// checked again after the switch to record the read-only bookkeeping.
			if (this._isLockMode || this._IsCurrentFieldInReadOnlySection)
			{
				this._token.IsReadOnly = true;
			}
			bool isThumbnail = _formSetting.IsThumbnail;
			string tokenDefaultVal = GetTokenDefaultValue(isThumbnail);
			cf_fields currentField = FindField(_token.FieldId);
			// ConstructFieldValue resolves the value and reports through out parameters whether
			// this element is read-only and its XPath, which is used here only for doc fields.
			FieldValue fieldValue = this.ConstructFieldValue(currentField, repeatedTableCollectionInfo, tokenDefaultVal, storedBackendCountForField, out bool isElementReadOnly, out string xPath);
			// Set only by the select builder and stays null for every other type.
			string defaultOptionValue = null;
			switch (this._token.Type)
			{
				case "text":
					BuildTextFieldData(id, fieldValue, isElementReadOnly, ref dict);
					break;
				case "number":
					BuildNumberFieldData(id, fieldValue, isElementReadOnly, ref dict);
					break;
				case "currency":
					BuildCurrencyFieldData(id, fieldValue, isElementReadOnly, ref dict);
					break;
				case "email":
					BuildEmailFieldData(id, fieldValue, isElementReadOnly, ref dict);
					break;
				case "longtext":
					BuildLongTextFieldData(id, fieldValue, isElementReadOnly, ref dict);
					break;
				case "richtext":
					BuildRichTextFieldData(id, fieldValue, isElementReadOnly, ref dict);
					break;
				case "date":
					BuildDateFieldData(id, fieldValue, currentField, isElementReadOnly, ref dict);
					break;
				case "time":
					BuildTimeFieldData(id, fieldValue, isElementReadOnly, ref dict);
					break;
				case "doc":
					BuildFileUploadFieldData(id, fieldValue, xPath, isElementReadOnly, ref dict);
					break;
				case "select":
					BuildDropdownFieldData(id, fieldValue, isElementReadOnly, ref dict, out defaultOptionValue);
					break;
				case "address":
					BuildAddressFieldData(id, fieldValue, ref dict);
					break;
				case "signature":
					BuildSignatureFieldData(id, fieldValue, currentField, isElementReadOnly, ref dict);
					break;
				case "checkbox":
					BuildCheckboxFieldData(id, fieldValue, currentField, isElementReadOnly, ref dict);
					break;
				case "radio":
					BuildRadioFieldData(id, fieldValue, currentField, isElementReadOnly, ref dict);
					break;
				// Unlisted types add no field data but still reach the read-only bookkeeping
				// below.
				default:
					break;
			}

			// Template rows with suffix (0) record the default under the bare FieldId; any other
			// read-only field, top-level or in a numbered row, records it under its full id.
			if (this._token.IsReadOnly)
			{
				BuildReadOnlyFields(fieldValue, defaultOptionValue);
				ConstructListReadOnlyFields();
				if (string.Equals(suffix, "(0)", StringComparison.OrdinalIgnoreCase))
				{
					ConstructReadOnlyRepeatableElementDefaultData(tokenDefaultVal);
				}
				else
				{
					ConstructReadOnlyFieldTrace(id, tokenDefaultVal);
				}
			}
		}

		/// <summary>
		/// Shared start for most builders: the key is Field plus the id, and the element carries
		/// the resolved value and a one-character DataType from the value origin; callers then add
		/// IsReadOnly and Choices as needed.
		/// </summary>
		private (string id, FieldDataElement fieldData) BuildGeneralFieldData(string id, FieldValue fieldValue)
		{
			string key = "Field" + id;
			FieldDataElement value = new FieldDataElement()
			{
				Data = fieldValue.GetValue(),
				DataType = GetDataType(fieldValue.GetValueOrigin())
			};
			return (key, value);
		}

		private string GetDataType(ValueOrigin valueOrigin)
		{
			// The ValueOrigin's hash code is cast to a char and returned as a one-character
			// string.
			return ((char)valueOrigin.GetHashCode()).ToString();
		}

		private void BuildTextFieldData(string id, FieldValue fieldValue, bool isElementReadOnly, ref Dictionary<string, FieldDataElement> dict)
		{
			(string newId, FieldDataElement fieldDataElement) = BuildGeneralFieldData(id, fieldValue);

			fieldDataElement.IsReadOnly = isElementReadOnly;
			// Choices are attached only to editable fields with a non-empty list; an empty JSON
			// array [] counts as no choices.
			if (!string.IsNullOrEmpty(_token.Choices) && _token.Choices != "[]" && !isElementReadOnly)
			{
				fieldDataElement.Choices = _token.Choices;
			}
			dict.Add(newId, fieldDataElement);
		}

		private void BuildNumberFieldData(string id, FieldValue fieldValue, bool isElementReadOnly, ref Dictionary<string, FieldDataElement> dict)
		{
			string key = "Field" + id;
			string value = fieldValue.GetValue();
			ValueOrigin valueOrigin = fieldValue.GetValueOrigin();
			// A value of __NA with an Error origin adds no entry at all, so the viewer gets no
			// Field key for this number.
			if (valueOrigin == ValueOrigin.Error && value == "__NA")
			{
				return;
			}
			FieldDataElement fieldDataElement = new FieldDataElement()
			{
				Data = value,
				DataType = GetDataType(valueOrigin),
				IsReadOnly = isElementReadOnly
			};
			dict.Add(key, fieldDataElement);
		}

		private void BuildCurrencyFieldData(string id, FieldValue fieldValue, bool isElementReadOnly, ref Dictionary<string, FieldDataElement> dict)
		{
			(string newId, FieldDataElement fieldDataElement) = BuildGeneralFieldData(id, fieldValue);

			fieldDataElement.IsReadOnly = isElementReadOnly;
			dict.Add(newId, fieldDataElement);
		}

		private void BuildEmailFieldData(string id, FieldValue fieldValue, bool isElementReadOnly, ref Dictionary<string, FieldDataElement> dict)
		{
			(string newId, FieldDataElement fieldDataElement) = BuildGeneralFieldData(id, fieldValue);

			fieldDataElement.IsReadOnly = isElementReadOnly;
			dict.Add(newId, fieldDataElement);
		}

		private void BuildLongTextFieldData(string id, FieldValue fieldValue, bool isElementReadOnly, ref Dictionary<string, FieldDataElement> dict)
		{
			(string newId, FieldDataElement fieldDataElement) = BuildGeneralFieldData(id, fieldValue);

			fieldDataElement.IsReadOnly = isElementReadOnly;
			dict.Add(newId, fieldDataElement);
		}

		private void BuildRichTextFieldData(string id, FieldValue fieldValue, bool isElementReadOnly, ref Dictionary<string, FieldDataElement> dict)
		{
			(string newId, FieldDataElement fieldDataElement) = BuildGeneralFieldData(id, fieldValue);

			fieldDataElement.IsReadOnly = isElementReadOnly;
			dict.Add(newId, fieldDataElement);
		}

		/// <summary>
		/// Always adds a Field entry with the date part, plus a DateTimeField entry with the time
		/// part when the field shows time; both share DataType and read-only state.
		/// </summary>
		private void BuildDateFieldData(string id, FieldValue fieldValue, cf_fields field, bool isElementReadOnly, ref Dictionary<string, FieldDataElement> dict)
		{
			(string dateString, string timeString) = this.GetDateAndTimeStringValue(fieldValue);
			FieldDataElement fieldDataElement = new FieldDataElement()
			{
				Data = dateString,
				DataType = GetDataType(fieldValue.GetValueOrigin()),
				IsReadOnly = isElementReadOnly
			};
			dict.Add("Field" + id, fieldDataElement);
			if (field.ShowTime)
			{
				FieldDataElement dateTimeFieldDataElement = new FieldDataElement()
				{
					Data = timeString,
					DataType = fieldDataElement.DataType,
					IsReadOnly = isElementReadOnly
				};
				dict.Add("DateTimeField" + id, dateTimeFieldDataElement);
			}
		}

		/// <summary>
		/// Splits a stored value into date and time strings. A Warning origin or a blank value
		/// yields two empty strings, and current_date or current_datetime become the present moment
		/// converted from UTC to the form's time zone.
		/// </summary>
		private (string date, string time) GetDateAndTimeStringValue(FieldValue fieldValue)
		{
			string value = fieldValue.GetValue();
			string dateString, timeString;
			if (fieldValue.GetValueOrigin() == ValueOrigin.Warning)
			{
				dateString = string.Empty;
				timeString = string.Empty;
			}
			else if (string.IsNullOrWhiteSpace(value))
			{
				dateString = string.Empty;
				timeString = string.Empty;
			}
			else
			{
				DateTime dateTimeObject;
				if (value == "current_date" || value == "current_datetime")
				{
					dateTimeObject = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "UTC", _timezone);
				}
				else if (!DateTime.TryParseExact(value, DefaultDateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTimeObject))
				{
					// A value in the full yyyy-MM-dd HH:mm:ss pattern skips this block and is
					// split below. A date-only value returns early with an empty time, so a date
					// without a time never gains 00:00:00.
					if (DateTime.TryParseExact(value, DefaultDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTimeObject))
					{
						dateString = dateTimeObject.ToString(DefaultDateFormat, CultureInfo.InvariantCulture);
						timeString = string.Empty;
						return (dateString, timeString);
					}
					// Remaining attempts are the 12-hour h:mm:ss tt pattern, the round-trip UTC
					// pattern, then a general invariant parse; if all fail, the server's local
					// current time is used rather than an empty value.
					if (!DateTime.TryParseExact(value, "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTimeObject) &&
						!DateTime.TryParseExact(value, "yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTimeObject) &&
						!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTimeObject))
					{
						dateTimeObject = DateTime.Now;
					}
				}
				(dateString, timeString) = ExtractDateAndTimeInDefaultFormat(dateTimeObject);
			}
			return (dateString, timeString);
		}

		private (string date, string time) ExtractDateAndTimeInDefaultFormat(DateTime dateTime)
		{
			string dateString = dateTime.ToString(DefaultDateFormat, CultureInfo.InvariantCulture);
			string timeString = dateTime.ToString(DefaultTimeFormat, CultureInfo.InvariantCulture);
			return (dateString, timeString);
		}

		/// <summary>
		/// current_time becomes the present time in the form's time zone; values with a date in the
		/// 12-hour or round-trip pattern are reduced to HH:mm:ss, so a time part of 2:05:09 PM
		/// becomes 14:05:09; anything else, including a plain stored time or an empty value, passes
		/// through unchanged.
		/// </summary>
		private string GetTimeStringValue(FieldValue fieldValue)
		{
			string value = fieldValue.GetValue();
			string timeString;
			DateTime dateTimeObject;
			if (value == "current_time")
			{
				dateTimeObject = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "UTC", _timezone);
				timeString = dateTimeObject.ToString(DefaultTimeFormat, CultureInfo.InvariantCulture);
			}
			else if (DateTime.TryParseExact(value, "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTimeObject) ||
				DateTime.TryParseExact(value, "yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTimeObject))
			{
				timeString = dateTimeObject.ToString(DefaultTimeFormat, CultureInfo.InvariantCulture);
			}
			else
			{
				timeString = value;
			}
			return timeString;
		}

		private void BuildTimeFieldData(string id, FieldValue fieldValue, bool isElementReadOnly, ref Dictionary<string, FieldDataElement> dict)
		{
			string key = "Field" + id;
			string value = this.GetTimeStringValue(fieldValue);
			FieldDataElement dataElement = new FieldDataElement()
			{
				Data = value,
				DataType = GetDataType(fieldValue.GetValueOrigin()),
				IsReadOnly = isElementReadOnly
			};
			dict.Add(key, dataElement);
		}

		/// <summary>
		/// Produces a JSON array of file descriptors for the field, or [] when there is no routing
		/// instance, draft or submission to read from. Each child element under the field's XPath
		/// is one file, and its text is the file name.
		/// </summary>
		private void BuildFileUploadFieldData(string id, FieldValue fieldValue, string xpath, bool isElementReadOnly, ref Dictionary<string, FieldDataElement> dict)
		{
			string key = "Field" + id;
			List<object> singleFileProp = new List<object>();
			if (this._routingInstanceId != 0 || this._form.IsDraft || this._submission != null)
			{
				XmlNodeList fileTagList = this._routingXml.SelectNodes(xpath + "/*");
				if (fileTagList != null)
				{
					foreach (XmlNode fileNode in fileTagList)
					{

						string fileName = fileNode.InnerText;
						bool hasAttachment;
						string downloadUrl;
						long attachmentId;
						double singleFileSize;
						// Files with an attachment_id are registered in the session's attachment
						// count and attachments before the deleted check, so an id of -1 is
						// registered too; the id returned by AddAttach is what the download link
						// and AttachmentId carry.
						if (fileNode.Attributes["attachment_id"] != null)
						{
							SessionVariables.Get(UniqueId, _Identity).FieldAttCount.AddAttachmentCount(UniqueId, id);
							long aid = SessionVariables.Get(UniqueId, _Identity).Attachments.AddAttach(fileNode.Attributes["attachment_id"].Value);

							//if fileNode.Attributes["attachment_id"].Value is "-1",
							//the file is deleted by the user in the forms viewer
							if (fileNode.Attributes["attachment_id"].Value == "-1")
							{
								downloadUrl = string.Empty;
								attachmentId = 0;
								hasAttachment = false;
							}
							else
							{
								attachmentId = aid;
								// The link is left empty when download URLs are hidden, or outside
								// ReadOnly mode for an unauthenticated user when public download
								// is off; in ReadOnly mode, authentication does not affect it.
								if (this._hideDownloadUrl || (this._formMode != FormsModel.SharedContracts.FormSetting.Mode.ReadOnly && !this._isUserAuthenticated && !this._isPublicUserDownloadEnabled))
								{
									downloadUrl = string.Empty;
								}
								else
								{
									// The handler URL is built under the application path with the
									// session attachment id and this form's UniqueId as authkey.
									downloadUrl = $"{HttpContext.Current.Request.ApplicationPath}/handlers/downloadattachment.ashx?req=DownLoad&aid={aid}&authkey={this.UniqueId}";
								}

								hasAttachment = true;
							}

							// A length attribute that does not parse as a number gives size 0.
							if (!Double.TryParse(fileNode.Attributes["length"].Value, out singleFileSize))
							{
								singleFileSize = 0;
							}
						}
						else
						{
							// Elements without attachment_id are listed by name only, with no
							// link, id or size.
							hasAttachment = false;
							downloadUrl = string.Empty;
							attachmentId = 0;
							singleFileSize = 0;
						}
						singleFileProp.Add(new
						{
							FileName = fileName,
							DownloadUrl = downloadUrl,
							AttachmentId = attachmentId,
							FileSize = singleFileSize,
							HasAttachment = hasAttachment,
						});
					}
				}
			}
			FieldDataElement dataElement = new FieldDataElement()
			{
				Data = JsonConvert.SerializeObject(singleFileProp),
				DataType = GetDataType(fieldValue.GetValueOrigin()),
				IsReadOnly = isElementReadOnly
			};
			dict.Add(key, dataElement);
		}

		/// <summary>
		/// Choices come from the routing XML when present, otherwise from the token; the default
		/// option's display text is passed back for the read-only bookkeeping.
		/// </summary>
		private void BuildDropdownFieldData(string id, FieldValue fieldValue, bool isElementReadOnly, ref Dictionary<string, FieldDataElement> dict, out string defaultOptionValue)
		{
			(string key, FieldDataElement dataElement) = BuildGeneralFieldData(id, fieldValue);

			dataElement.IsReadOnly = isElementReadOnly;
			(string selectedList, bool isDynamicChoices) = BuildSubmissionChoices(_token, fieldValue.Choices);

			dataElement.Choices = selectedList;
			dict.Add(key, dataElement);

			defaultOptionValue = this.GetDefaultOptionValue(_token);
		}

		// This function returns the choice involved in this submission based on the default value and whether or not there are dynamic choices.
		// There would be dynamic choices if the choices from routing are not empty.
		private (string choice, bool isDynamicChoices) BuildSubmissionChoices(Field field, string choicesFromXml)
		{
			if (!string.IsNullOrEmpty(choicesFromXml))
			{
				return (choice: choicesFromXml, isDynamicChoices: true);
			}
			else
			{
				return (choice: field.Choices, isDynamicChoices: false);
			}
		}

		/// <summary>
		/// DefaultValue is read as a zero-based index over all option pairs in order, counted
		/// across every dictionary in the parsed choices. With DefaultValue 2 and pairs a:Apple,
		/// b:(empty), c:Cherry, the third pair matches and Cherry is returned; had its value been
		/// empty, the key c would be. Non-numeric or empty defaults and indexes past the end give
		/// null.
		/// </summary>
		private string GetDefaultOptionValue(Field dropDownField)
		{
			if (!string.IsNullOrEmpty(dropDownField.DefaultValue))
			{
				int defaultOption;
				if (int.TryParse(dropDownField.DefaultValue, out defaultOption))
				{
					OptionLabelDictionary[] items = OptionLabelDictionaryHelper.GetOptionLabelChoices(dropDownField.Choices);
					int counter = 0;
					foreach (OptionLabelDictionary item in items)
					{
						foreach (KeyValuePair<string, string> dict in item)
						{
							if (counter == defaultOption)
							{
								return string.IsNullOrEmpty(dict.Value) ? dict.Key : dict.Value;
							}
							counter++;
						}
					}
					return null;
				}
				else
				{
					return null;
				}
			}
			return null;
		}

		private void BuildAddressFieldData(string id, FieldValue fieldValue, ref Dictionary<string, FieldDataElement> dict)
		{
			// Six parts are requested and the loop below indexes all six; encoded pipes %7C are
			// turned back into |.
			List<string> addressValues = fieldValue.GetValues(6).Select(
				v => v.Replace("%7C", "|")
					.Replace("\"", "&#34;")) // This is becuase MvcHtmlString will automatically convert " to &#34;. So when we get the value back,we need to do the same thing. It is for string contains " cases.
										 .ToList();
			for (int i = 0; i < 6; i++)
			{
				// For field 12 the keys run Field12_DSG0 to Field12_DSG5; IsReadOnly is not set on
				// these entries.
				string key = string.Format("Field{0}_DSG{1}", id, i);
				FieldDataElement dataElement = new FieldDataElement()
				{
					Data = addressValues[i],
					DataType = GetDataType(fieldValue.GetValueOrigin())
				};
				dict.Add(key, dataElement);
			}
		}

		private void BuildSignatureFieldData(string id, FieldValue fieldValue, cf_fields field, bool isElementReadOnly, ref Dictionary<string, FieldDataElement> dict)
		{
			string key = "Field" + id;

			// In a NewForm outside lock mode, an editable signature field drops any earlier
			// signature, so it must be signed again; read-only signature fields keep the stored
			// value.
			string value = this.CheckShouldIgnorePreviousSignature(field) ? string.Empty : fieldValue.GetValue();
			FieldDataElement dataElement = new FieldDataElement()
			{
				Data = value,
				DataType = GetDataType(fieldValue.GetValueOrigin()),
				IsReadOnly = isElementReadOnly
			};
			dict.Add(key, dataElement);
		}

		private bool CheckShouldIgnorePreviousSignature(cf_fields signatureField)
		{
			if (!(
				this._formSetting.FormMode == FormsModel.SharedContracts.FormSetting.Mode.NewForm &&
				!this._isLockMode))
			{
				return false;
			}

			return !(signatureField.IsReadOnly || signatureField.IsInReadonlySection()); // This logic to determine read-only has two components: BP Form editor and lock mode, but we're instead using field info to determine when a signature box is read-only.
		}

		private void BuildCheckboxFieldData(string id, FieldValue fieldValue, cf_fields field, bool isElementReadOnly, ref Dictionary<string, FieldDataElement> dict)
		{
			string key = "Field" + id;
			// Choices come from the routing XML when present, otherwise from the token, and the
			// same list is both sent as Choices and used to convert the value.
			string tokenChoice = this.BuildSubmissionChoices(_token, fieldValue.Choices).choice;

			string decodedValue = this.BuildCheckboxFieldValue(fieldValue, field, tokenChoice);

			FieldDataElement dataElement = new FieldDataElement()
			{
				Data = decodedValue,
				DataType = GetDataType(fieldValue.GetValueOrigin()),
				IsReadOnly = isElementReadOnly,
				Choices = tokenChoice
			};
			dict.Add(key, dataElement);
		}

		private string BuildCheckboxFieldValue(FieldValue fieldValue, cf_fields fieldObject, string submissionChoices)
		{
			// All selected display values are joined with commas and converted by
			// FormDataProcessor together with the alternative value and the submission choices.
			string[] fieldDisplayValue = fieldValue.GetValues();
			string displayValue = string.Join(",", fieldDisplayValue);
			string altVal = fieldValue.AlternativeValue;
			string value = FormDataProcessor.ConvertFormCheckboxToDatabaseFormat(displayValue, null, null, fieldObject, altVal, submissionChoices);
			return value;
		}

		private void BuildRadioFieldData(string id, FieldValue fieldValue, cf_fields field, bool isElementReadOnly, ref Dictionary<string, FieldDataElement> dict)
		{
			string key = "Field" + id;
			(string submissionChoices, bool isDynamicChoices) choicesInfo = this.BuildSubmissionChoices(_token, fieldValue.Choices);
			FieldDataElement dataElement = new FieldDataElement()
			{
				Data = this.BuildRadioFieldValue(fieldValue, field, choicesInfo.submissionChoices, choicesInfo.isDynamicChoices),
				DataType = GetDataType(fieldValue.GetValueOrigin()),
				IsReadOnly = isElementReadOnly,
				Choices = choicesInfo.submissionChoices
			};
			dict.Add(key, dataElement);
		}

		// This function returns the mapped display values of a form radio field.
		private string BuildRadioFieldValue(FieldValue fieldValue, cf_fields fieldObject, string actualChoices, bool isDynamicChoice)
		{
			string value = fieldValue.GetValue();
			string[] displayValues = fieldValue.GetValues();
			// Since ValueField is string here though it only has one default value, we need to split the string array to get the real value
			if (displayValues.Length != 0 && (displayValues.Length != 1 || !String.IsNullOrEmpty(displayValues[0])))
			{
				// deserialize choices to dictionary
				List<Dictionary<string, string>> obj = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(actualChoices);
				// Fields that use values, and dynamic choices from XML, are matched against the
				// choice values; others are matched against the keys. With a choice whose key is r
				// and value is Red, key matching does not find a stored Blue, which becomes
				// <other>Blue. An empty selection skips this lookup and returns the value as is.
				bool notFound = fieldObject.IsValueUsed || isDynamicChoice ? !(obj.Any(c => c.Values.ToList().Any(v => v == value))) : !(obj.Any(c => c.Keys.ToList().Any(k => k == value)));
				if (notFound)
				{
					if (value == "_other")
					{
						value = "<other>"; // if is "Other" option, should show just "<other>"
					}
					else
					{
						value = "<other>" + value; // if is "Other" option, should show "<other>"+value  
					}
				}
			}
			return value;
		}

		/// <summary>
		/// Expands a collection: rows start at the number of matching XML items, 0 when there are
		/// none, and may be replaced by the SubLabel-driven properties. Each row replays the child
		/// tokens from the saved start index with a 1-based suffix, then one more pass builds the
		/// (0) templates, leaving _token on collection-end for the caller.
		/// </summary>
		private void AddCollectionData(string extendedProps)
		{
			int? maxRows = null;
			int? minRows = null;
			Field collectionToken = this._token;
			// Moves past the collection token so the index saved below points at its first child.
			this.GetToken();
			(XmlNodeList colItems, XmlNodeList draftRootColItems) = GetColItems(collectionToken);
			RepeatableRowsType rowType = RepeatableRowsType.RowCount;
			int rows = colItems?.Count ?? 0;
			if (!string.IsNullOrEmpty(collectionToken.SubLabel))
			{
				// GetTableCollectionProperties may set the max and min rows, the row count and the
				// row type from the SubLabel; the call is wrapped in
				// CommonUtility.IgnoreExceptions.
				CommonUtility.IgnoreExceptions(() =>
				{
					this.GetTableCollectionProperties(collectionToken, colItems, draftRootColItems, out maxRows, out minRows, out rows, out rowType, extendedProps);
				});
				this._repeatableFieldsSetting.Add(collectionToken.FieldId.ToString(), collectionToken.SubLabel);
			}

			//get the starting point
			int collectionIndex = this._index;

			//for those collection created in the 'pre-populate then change' mode, backend count should not be calculated every time
			bool isBackendCountFullyCalculated = false;
			// Populated-field info is read only for drafts; in a draft, fields not listed there
			// read from the draft root items instead of the regular items.
			Dictionary<int, int> populatedFields = this._form.IsDraft ? GetPopulatedFieldsInExtendedProps(extendedProps) : null;
			Dictionary<string, string> extendedPropsDict = GetExtendedPropDictionary(extendedProps);
			int storedBackendCount = GetStoredBackendCount(draftRootColItems, colItems, populatedFields, rowType, extendedPropsDict);
			for (int row = 0; row < rows; row++)
			{
				//reset to starting point
				this.SeekIndex(collectionIndex);
				// A row stops at the next collection or collection-end token.
				while (this._token != null && this._token.Type != "collection" && this._token.Type != "collection-end")
				{
					XmlNodeList collectionToUse = this._form.IsDraft && populatedFields != null && !populatedFields.ContainsKey(this._token.FieldId) ? draftRootColItems : colItems;
					// Backend counts are gathered only until a completed row leaves
					// _backendRowCountForXml with any entry; entries are added with
					// Dictionary.Add, so gathering again in row 2 would meet the same FieldIds.
					if (!isBackendCountFullyCalculated)
					{
						CollectBackendRowCount(collectionToUse, storedBackendCount);
					}

					int storedBackendCountForField = GetStoredBackendCountForField(colItems, populatedFields, draftRootColItems, extendedPropsDict);
					// Row numbers are 1-based, giving suffixes (1), (2) and so on.
					this.AddFieldData(row + 1, collectionToken, storedBackendCountForField, extendedProps);
					this.GetToken();
				}
				if (this._backendRowCountForXml.Count > 0)
				{
					//when collecting backend row count, the token will move to collection-end, not the last row
					//if a collection field is found in GetBackendCountXML and it would be repeated as many times as given from input XML, the backendCountFullyCalculated flag is set to be true
					isBackendCountFullyCalculated = true;
				}
			}

			//template data
			this.SeekIndex(collectionIndex);
			// The template pass stops only at collection-end, passes no extended properties, and
			// writes suffix (0) entries into _repeatTemplateData.
			while (this._token != null && this._token.Type != "collection-end")
			{
				this.AddNonContainerFieldData("(0)", collectionToken, storedBackendCount, null, ref _repeatTemplateData);
				this.GetToken();
			}

			UpdateRepeatableFieldDataWithLookupInfo(extendedPropsDict, ref _fieldData);
		}

		/// <summary>
		/// Copies lookup indexes onto entries already built: for a key such as Field12(1), an
		/// extended property named PopulatedField12(1) sets LookupPopulatedIndex. It scans the
		/// whole _fieldData dictionary, including fields outside the current container, and does
		/// nothing when either input is null.
		/// </summary>
		private void UpdateRepeatableFieldDataWithLookupInfo(Dictionary<string, string> extendedPropsDict, ref Dictionary<string, FieldDataElement> _fieldDataDict)
		{
			if (extendedPropsDict == null || _fieldDataDict == null)
			{
				return;
			}

			foreach (string key in _fieldDataDict.Keys)
			{
				if (extendedPropsDict.ContainsKey("Populated" + key))
				{
					_fieldDataDict[key].LookupPopulatedIndex = extendedPropsDict["Populated" + key];
				}
			}
		}

		/// <summary>
		/// Records backend counts for the current token. A geolocation token is not itself
		/// recorded; each number token right after it is, and the index is then restored so the
		/// caller's walk resumes at the geolocation token.
		/// </summary>
		private void CollectBackendRowCount(XmlNodeList collectionToUse, int storedBackendCount)
		{
			if (this._token.Type == "geolocation")
			{
				int currentToken = _index;
				this.GetToken();
				while (this._token.Type == "number")
				{
					this.ConstructBackendRowCountFromXML(collectionToUse, storedBackendCount);
					this.GetToken();
				}
				this.SeekIndex(currentToken);
			}
			else
			{
				this.ConstructBackendRowCountFromXML(collectionToUse, storedBackendCount);
			}
		}

		/// <summary>
		/// Expands a table. Rows default to 0 and change only through the SubLabel properties; the
		/// (0) template pass runs first and is where backend counts are collected, once per child
		/// field. Rows are then replayed from the saved index, leaving _token on table-end.
		/// </summary>
		private void AddTableData(string extendedProps)
		{
			int? maxRows = null;
			int? minRows = null;
			Field tableToken = this._token;
			(XmlNodeList colItems, XmlNodeList draftColItems) = GetColItems(tableToken);
			int rows = 0;
			RepeatableRowsType rowType = RepeatableRowsType.RowCount;
			if (!string.IsNullOrEmpty(tableToken.SubLabel))
			{
				CommonUtility.IgnoreExceptions(() =>
				{
					this.GetTableCollectionProperties(tableToken, colItems, draftColItems, out maxRows, out minRows, out rows, out rowType, extendedProps);
				});
				this._repeatableFieldsSetting.Add(tableToken.FieldId.ToString(), tableToken.SubLabel);
			}

			this.GetToken();
			// Index of the first child token, just after the table token.
			int tableIndex = this._index;

			Dictionary<int, int> populatedFields = this._form.IsDraft ? GetPopulatedFieldsInExtendedProps(extendedProps) : null;
			Dictionary<string, string> extendedPropsDict = GetExtendedPropDictionary(extendedProps);
			int storedBackendCount = GetStoredBackendCount(draftColItems, colItems, populatedFields, rowType, extendedPropsDict);
			while (this._token != null && this._token.Type != "table-end")
			{
				XmlNodeList collectionToUse = this._form.IsDraft && populatedFields != null && !populatedFields.ContainsKey(this._token.FieldId) ? draftColItems : colItems;
				this.CollectBackendRowCount(collectionToUse, storedBackendCount);

				// Template Data should always have the backendCount from XML, so we need to retrieve stored backendCount from extended prop outside of the loop when rows = 0
				int storedBackendCountForField = GetStoredBackendCountForField(colItems, populatedFields, draftColItems, extendedPropsDict);
				this.AddNonContainerFieldData("(0)", tableToken, storedBackendCountForField, extendedPropsDict, ref _repeatTemplateData);
				this.GetToken();
			}

			// RowCount and RowNum types replay the children rows times; any other row type makes
			// one row per option pair in the table's choices.
			if (rowType == RepeatableRowsType.RowCount || rowType == RepeatableRowsType.RowNum)
			{
				//if the row count or row num is defined, for loop with defined count, add data for each row
				for (int row = 0; row < rows; row++)
				{
					this.SeekIndex(tableIndex);
					while (this._token != null && this._token.Type != "table-end")
					{
						int storedBackendCountForField = GetStoredBackendCountForField(colItems, populatedFields, draftColItems, extendedPropsDict);
						this.AddFieldData(row + 1, tableToken, storedBackendCountForField, extendedProps);
						this.GetToken();
					}
				}
			}
			else
			{
				// Rows are numbered from 1 in choice order across all option dictionaries, so
				// three options give rows (1), (2) and (3).
				int row = 1;
				//if no row count or row num is defined, get the user choices, as it is a mutliple select user choice repeatable row(table)
				OptionLabelDictionary[] items = OptionLabelDictionaryHelper.GetOptionLabelChoices(tableToken.Choices);
				foreach (OptionLabelDictionary item in items)
				{
					foreach (KeyValuePair<string, string> dict in item)
					{
						this.SeekIndex(tableIndex);
						while (this._token != null && this._token.Type != "table-end")
						{
							int storedBackendCountForField = GetStoredBackendCountForField(colItems, populatedFields, draftColItems, extendedPropsDict);
							this.AddFieldData(row, tableToken, storedBackendCountForField, extendedProps);
							this.GetToken();
						}
						row++;
					}
				}
			}

			UpdateRepeatableFieldDataWithLookupInfo(extendedPropsDict, ref _fieldData);
		}

		/// <summary>
		/// Tokens are generated only outside editing mode, from the routing XML when there is no
		/// submission and from the previous XML otherwise. hideUser is the thumbnail flag and
		/// passes no user; otherwise the retained user is used without a submission or on the first
		/// submission page, and the submission's user elsewhere.
		/// </summary>
		private Dictionary<string, string> ConstructTokenData(bool hideUser)
		{
			if (!this._isEditingMode)
			{
				ParseTokenOptions options = new ParseTokenOptions()
				{
					StepName = _routingStepName,
					StepId = _wfStepNum
				};
				// The generator uses the current thread's culture name in lower case and converts
				// dates to the local format.
				QuaraZo.Routing.ModernFormTokenGenerator tokenGenerator = new QuaraZo.Routing.ModernFormTokenGenerator(Thread.CurrentThread.CurrentCulture.Name.ToLower(),
						ConvertToLocalDateFormat.Yes, _form);
				if (this._submission == null)
				{
					if (hideUser)
					{
						// return blank tokens
						return tokenGenerator.GenerateFromXml(_routingXml, null, options);
					}
					else
					{
						cf_users user = GetSubmitterUser(TokenUserToUse.RetainUserToken);
						return tokenGenerator.GenerateFromXml(_routingXml, user, options);
					}
				}
				else
				{
					if (hideUser)
					{
						return tokenGenerator.GenerateFromXml(_previousXml, null, options);
					}
					else
					{
						TokenUserToUse tokenUserToUse = this.IsFirstSubmissionPage() ? TokenUserToUse.RetainUserToken : TokenUserToUse.SubmissionUser;
						cf_users user = GetSubmitterUser(tokenUserToUse);
						return tokenGenerator.GenerateFromXml(_previousXml, user, options);
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Formulas round-trip through JSON so ReplaceFormulaMembers can rewrite the serialized
		/// text before it is turned into a FormulaList.
		/// </summary>
		private FormulaList ConstructFormulaData()
		{
			string jsonStr = JsonConvert.SerializeObject(_form.Formulas);
			if (!String.IsNullOrEmpty(jsonStr))
			{
				jsonStr = ReplaceFormulaMembers(jsonStr);
				return JsonConvert.DeserializeObject<FormulaList>(jsonStr);
			}
			return null;
		}

		private DraftInfo ConstructDraftInfo()
		{
			// Draft name and email are returned only when drafts are allowed; otherwise the result
			// is null.
			if (this.formData.isDraftAllowed.Value)
			{
				string draftName = GetDraftName(false);
				string draftEmail = GetDraftEmail();
				return new DraftInfo()
				{
					DraftName = draftName,
					DraftEmail = draftEmail
				};

			}
			return null;
		}

		private ThemeDC ConstructTheme()
		{
			Theme theme = _form.Theme;
			var FormTheme = new ThemeDC()
			{
				Id = theme.ID,
				Name = theme.Name,
				Type = theme.Type,
				Json = theme.Json,
				Css = theme.Css,
				LogoId = theme.LogoID
			};

			// Logo info is attached only when both a logo id and a logo name exist; LogoId itself
			// is copied either way.
			if (theme.LogoID.HasValue && !string.IsNullOrEmpty(theme.LogoName))
			{
				FormTheme.LogoInfo = new LogoDC()
				{
					Id = theme.LogoID.Value,
					FileName = theme.LogoName
				};
			}


			return FormTheme;
		}

		private bool CheckFormReadOnly()
		{
			// NewForm, Versioning and ExternalPage are editable; ReadOnly, UploadOnly and
			// EmailDataOnly are read-only; a UserTask is read-only unless the form is a draft, and
			// unlisted modes count as editable.
			switch (this._formSetting.FormMode)
			{
				case FormsModel.SharedContracts.FormSetting.Mode.NewForm:
					return false;
				case FormsModel.SharedContracts.FormSetting.Mode.Versioning:
					return false;
				case FormsModel.SharedContracts.FormSetting.Mode.UserTask:
					return !_form.IsDraft;
				case FormsModel.SharedContracts.FormSetting.Mode.ExternalPage:
					return false;
				case FormsModel.SharedContracts.FormSetting.Mode.ReadOnly:
					return true;
				case FormsModel.SharedContracts.FormSetting.Mode.UploadOnly:
					return true;
				case FormsModel.SharedContracts.FormSetting.Mode.EmailDataOnly:
					return true;
				default:
					return false;
			}
		}

		private bool CheckProcessEnabled()
		{
			cf_business_processes bpProcess = FormsAppContext.Current.BusinessProcessRepository.GetBusinessProcessByProcessId(_processId);
			// Only an is_activated value of exactly 1 counts; a missing process gives false.
			return bpProcess != null && bpProcess.is_activated == 1;
		}

		private void ConstructActionButtonsByDefault()
		{
			this._enableActionButtons = true;
			this._actionButtons = new List<ActionButton>();
			// A single Submit button labeled with the btntxt setting replaces any existing list.
			this._actionButtons.Add(new ActionButton("Submit", this._defaultFormSettings["btntxt"].ToString()));
		}

		private void ConstructActionButtonsByConfig()
		{
			// Routing buttons set up elsewhere are kept when shown and cleared to null when
			// hidden.
			this._enableActionButtons = this._showRoutingButtons;
			if (!this._showRoutingButtons)
			{
				_actionButtons = null;
			}
		}

		private void ConstructReadOnlyFieldTrace(string id, string defaultVal)
		{
			// The indexer overwrites any earlier default for the same id; the id is also added to
			// both the full and the non-repeatable sets.
			this._readOnlyFieldsTrace[id] = defaultVal;
			this._readOnlyFormFieldSet.Fields.Add(id);
			_readOnlyFormFieldSet.NonRepeatableFields.Add(id);
		}

		private void ConstructReadOnlyRepeatableElementDefaultData(string defaultVal)
		{
			// Keyed by bare FieldId, so every template pass for that field writes the same slot;
			// the key also goes into the repeatable default set.
			string key = _token.FieldId.ToString();
			this._readOnlyRepeatableElementDefaultData[key] = defaultVal;
			this._readOnlyFormFieldSet.Fields.Add(key);
			_readOnlyFormFieldSet.RepeatableElementDefaultDataSet.Add(key);
		}

		private void ConstructListReadOnlyFields()
		{
			// The set is stamped with this form's UniqueId the first time a read-only field is
			// recorded.
			if (string.IsNullOrEmpty(_readOnlyFormFieldSet.UniqId))
			{
				_readOnlyFormFieldSet.UniqId = UniqueId;
			}
		}

		private void ConstructBackendRowCountFromXML(XmlNodeList list, int colTableCount)
		{
			// The stored count is kept only when the token's attribute id is found in the given
			// items; otherwise 0 is recorded.
			bool AttributeFound = TestAttibuteIdExists(list, this._token.AttributeId);
			this._backendRowCountForXml.Add(this._token.FieldId, AttributeFound ? colTableCount : 0);
		}

		/// <summary>
		/// Configures the PayPal Braintree gateway with the decrypted private key before generating
		/// a client token for the viewer; a null amount becomes 0. Any failure is logged and
		/// replaced by a forms exception whose code is the authentication error when the message is
		/// exactly AuthenticationException, and the general payment error otherwise.
		/// </summary>
		private WebCommonCtrls.BraintreePaymentBuildInfo ConstructPaypalBrainTreeInfo(payment_gateway paymentGateway, decimal? paymentAmount, int triggerFieldId, string btnTxt = null)
		{
			try
			{
				BraintreePaymentBuildInfo paypalInfo = new BraintreePaymentBuildInfo();
				WebCommonCtrls.PayPalBraintreeGateway.SetPayPalBraintreeGateway(paymentGateway.is_sandbox, paymentGateway.merchant_id, paymentGateway.public_key, LFEncryptionProvider.Decrypt(paymentGateway.private_key));
				paypalInfo.isSecureConnection = this._isSecureConnection;
				paypalInfo.isSandBoxAPI = paymentGateway.is_sandbox;
				paypalInfo.triggerFieldId = triggerFieldId;
				paypalInfo.paymentAmount = paymentAmount.HasValue ? paymentAmount.Value : decimal.Zero;
				paypalInfo.paymentCurrency = paymentGateway.currency.ToString();
				paypalInfo.buttonText = btnTxt;
				paypalInfo.isLockMode = this._isLockMode;
				paypalInfo.clientToken = WebCommonCtrls.PayPalBraintreeForm.GenerateClientToken();
				return paypalInfo;
			}
			catch (Exception e)
			{
				FormsLoggingService.Current.HandleError(FormsAppContext.Current, e);
				FormsErrorCode errorCode = e.Message.ToString().Equals("AuthenticationException") ? FormsErrorCode.PaymentAuthenticationError : FormsErrorCode.PaymentError;
				throw LFFormsExceptionFactory.Current.NewExceptionToLog(errorCode);
			}
		}


		/// <summary>
		/// Requires a secure connection and valid API keys, throwing a forms exception otherwise.
		/// The decrypted transaction key only reaches the merchant authentication call; the result
		/// carries the public key and API login key plus the optional billing flags, each taking
		/// its default when unset.
		/// </summary>
		private WebCommonCtrls.AuthorizeNetPaymentBuildInfo ConstructAuthorizeNetInfo(payment_gateway paymentGateway, decimal? paymentAmount, int triggerFieldId)
		{
			if (!this._isSecureConnection)
			{
				throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.PaymentAuthorizeCreateSecureConnectionError);
			}

			WebCommonCtrls.AuthorizeNetGateWay.SetAuthorizeNetMerchantAuthentication(paymentGateway.is_sandbox, paymentGateway.merchant_id, paymentGateway.api_login_key, LFEncryptionProvider.Decrypt(paymentGateway.transaction_key));
			if (!WebCommonCtrls.AuthorizeNetTransaction.VerifyAPIKeys())
			{
				throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.PaymentAuthenticationError);
			}

			WebCommonCtrls.AuthorizeNetPaymentBuildInfo viewDataPayment = new WebCommonCtrls.AuthorizeNetPaymentBuildInfo();

			viewDataPayment.isSandBoxAPI = paymentGateway.is_sandbox;
			viewDataPayment.triggerFieldId = triggerFieldId;
			viewDataPayment.paymentAmount = paymentAmount.HasValue ? paymentAmount.Value : decimal.Zero;
			viewDataPayment.paymentCurrency = paymentGateway.currency.ToString();

			viewDataPayment.optCardCode = paymentGateway.opt_card_code.GetValueOrDefault();
			viewDataPayment.optBillingInfo = new WebCommonCtrls.AuthorizePaymentFormBuildAddressInfo();
			viewDataPayment.optBillingInfo.optZipCode = paymentGateway.opt_zip_code.GetValueOrDefault();
			viewDataPayment.optBillingInfo.optFullName = paymentGateway.opt_full_name.GetValueOrDefault();
			viewDataPayment.optBillingInfo.optCompany = paymentGateway.opt_b_company.GetValueOrDefault();
			viewDataPayment.optBillingInfo.optAddress = paymentGateway.opt_b_address.GetValueOrDefault();
			viewDataPayment.optBillingInfo.optCity = paymentGateway.opt_b_city.GetValueOrDefault();
			viewDataPayment.optBillingInfo.optState = paymentGateway.opt_b_state.GetValueOrDefault();
			viewDataPayment.optBillingInfo.optCountry = paymentGateway.opt_b_country.GetValueOrDefault();
			viewDataPayment.optBillingInfo.optPhone = paymentGateway.opt_b_phone.GetValueOrDefault();
			viewDataPayment.optBillingInfo.optFax = paymentGateway.opt_b_fax.GetValueOrDefault();
			viewDataPayment.optBillingInfo.optEmail = paymentGateway.opt_b_email.GetValueOrDefault();
			viewDataPayment.optBillingInfo.optCustomerId = paymentGateway.opt_b_customer_id.GetValueOrDefault();

			viewDataPayment.publicKey = paymentGateway.public_key;
			viewDataPayment.apiLoginKey = paymentGateway.api_login_key;
			viewDataPayment.isLockMode = this._isLockMode;

			return viewDataPayment;
		}

		/// <summary>
		/// ExternalPage always ends with payment disabled here; its per-step payment info is built
		/// separately by ConstructPaymentForPreview.
		/// </summary>
		private void ConstructPaymentInfo(ref bool enablePayment, bool isUserTask = false)
		{
			if (_formMode == FormsModel.SharedContracts.FormSetting.Mode.ExternalPage)
			{
				//For versioning form and preview form, enablePayment should become false
				enablePayment = false;
				return;
			}
			// enable Payment configured from form attribute only if routingId is 0 and payment is not enabled in task.
			// Construct payment info from that config as well.
			else if ((this._routingInstanceId == 0 && this.formData.enablePayment.Value && this.formData.selectedPaymentGateway != null) || isUserTask)
			{
				// The gateway id is parsed from the form attribute; an invalid gateway turns
				// payment off and builds no payment info.
				int paymentId = int.Parse(this.formData.selectedPaymentGateway);
				payment_gateway paymentGateway = FormsAppContext.Current.OptionRepository.GetPaymentGateway(paymentId);
				PaymentGateway gatewayType = paymentGateway.gateway_type;
				if (!paymentGateway.IsValid) // This accounts for when there was a payment gateway configured in the form attribute but the payment gateway was removed from Form Manager configuration page
				{
					enablePayment = false;
					return;
				}
				// Default settings override the button text, the amount (0 when absent), the
				// amount variable and the trigger field (-1 when absent).
				if (this._defaultFormSettings != null)
				{
					this.formData.btntxt = (string)this._defaultFormSettings["btntxt"];
					this.formData._paymentAmount = this._defaultFormSettings.ContainsKey("paymentAmount") ? this._defaultFormSettings["paymentAmount"].ToString() : decimal.Zero.ToString();

					if (this._defaultFormSettings.ContainsKey("paymentAmountVariable"))
					{
						this.formData.paymentAmountVariable = (int)this._defaultFormSettings["paymentAmountVariable"];
					}
					else
					{
						this.formData.paymentAmountVariable = null;
					}
					this.formData.triggerFieldId = this._defaultFormSettings.ContainsKey("paymentAmountField") ? (int)this._defaultFormSettings["paymentAmountField"] : -1;
				}

				decimal paymentAmount;
				// Only a decimal point is allowed, so 12.50 parses while 1,200.00 or -5 fails and
				// leaves 0. formData keeps the currency-formatted amount, while the builders below
				// receive the parsed value.
				decimal.TryParse(string.Format(CultureInfo.InvariantCulture, "{0}", this.formData._paymentAmount), System.Globalization.NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out paymentAmount);
				this.formData._paymentAmount = PayPalBraintreeStatusUtil.FormatAmountInput(paymentAmount, paymentGateway.currency.ToString().ToUpper()).ToString(CultureInfo.InvariantCulture);
				this._paymentGatewayType = gatewayType;

				// Only the Braintree and AuthorizeGateway types get build info; other gateway
				// types leave both empty.
				if (gatewayType == PaymentGateway.PayPalBraintreeGateway)
				{
					this._braintreePaymentFormInfo = this.ConstructPaypalBrainTreeInfo(paymentGateway, paymentAmount, this.formData.triggerFieldId.Value, this.formData.btntxt.ToString());
				}
				else if (gatewayType == PaymentGateway.AuthorizeGateway)
				{
					this._authorizePaymentFormInfo = this.ConstructAuthorizeNetInfo(paymentGateway, paymentAmount, this.formData.triggerFieldId.Value);
				}
			}
		}

		private void ConstructStepInfo()
		{
			int stageId = 0;
			string stageName = string.Empty;
			// Stage id and name come from the step's milestone; an unknown step leaves 0 and an
			// empty name.
			cf_bp_steps step = cf_bp_steps.GetStepById(FormsAppContext.Current, this._formSetting.ProcessId, this._formSetting.StepId);
			if (step != null)
			{
				stageId = step.cf_bp_milestones.milestone_id;
				stageName = step.cf_bp_milestones.name;
			}
			this._stepInfo = new ModernFormStepInfo
			{
				StepId = this._formSetting.StepId,
				StepName = this._formSetting.StepName,
				StageId = stageId,
				StageName = stageName
			};
		}

		private void ConstructProcessInfo()
		{
			cf_business_processes bp = FormsAppContext.Current.BusinessProcessRepository.GetBusinessProcessByProcessId(this._processId);
			// The query service gets fixed filter arguments; the Web API context below reuses the
			// current HttpRequestMessage from the HttpContext items when one is present.
			E_Forms.WebApi.Version1.QueryServices.BusinessProcessServices businessProcessServices = new E_Forms.WebApi.Version1.QueryServices.BusinessProcessServices(
					string.Empty, "all", "all", "all", "all", "all",
					string.Empty, string.Empty, string.Empty, string.Empty, string.Empty,
					string.Empty, string.Empty, string.Empty, string.Empty, string.Empty,
					"admin", "both", string.Empty, "all",
					"all", "all", string.Empty, string.Empty,
					string.Empty, string.Empty,
					"all", "all", "hide");
			QuaraZo.SharedServices.QueryServices.WebApiContext context = new QuaraZo.SharedServices.QueryServices.WebApiContext(FormsAppContext.Current)
			{
				CurrentLogonUserStub = new LfFormsUser(FormsAppContext.Current),
				UrlHelper = new System.Web.Http.Routing.UrlHelper()
				{
					Request = HttpContext.Current?.Items?["MS_HttpRequestMessage"] as HttpRequestMessage
				}
			};
			// The process is fetched by its bp_id and kept for ConstructPaymentForPreview.
			_bpProcessInfo = businessProcessServices.Get(context, bp.bp_id, false);
		}

		/// <summary>
		/// This method is designed to find whether there is PaymentAmountVariable is used for the form.
		/// If used, we can find its field.
		/// This function can be improved by correct form mapping.
		/// </summary>
		/// <param name="fieldsInForm">Get out all of the fields for the form</param>
		/// <param name="paymentAmount">The raw paymentAmount of the form</param>
		/// <returns>If the form does not use variable payment amount, it returns -1, otherwise returns FieldId</returns>
		private int GetPaymentAmountForPreview(IEnumerable<cf_fields> fieldsInForm, string paymentAmount)
		{
			int paymentAmountFieldId = -1;// This value represents the PaymentAmountVariable fieldId that user selected. It is stord in DB and used in the Task 
										  // part for replacing the variable. In a single form submission, this field is only considered when the PaymentAmountVariable is used

			foreach (var field in fieldsInForm)
			{
				if (field != null && field.cf_bp_dataset != null && field.cf_bp_dataset.member != null)
				{
					member member = field.cf_bp_dataset.member;
					entity parentEntity = member.parent_entity;
					string entityPath = parentEntity?.name;
					string memberName = member.name;
					// The path is Entity/member when the member has a named parent entity and just
					// the member name otherwise; the first field whose path matches the amount
					// expression wins.
					entityPath = !String.IsNullOrEmpty(entityPath) ? entityPath + "/" + memberName : memberName;
					if (PayPalBraintreeStatusUtil.IsPaymentAmountVariable(entityPath, paymentAmount))
					{
						// If the payment amount is variable and this field matches, it means that the field is retrieving payment amount in this submitted form.
						// So update the PaymentAmountVariable - triggerFieldId value to this field's id;
						// Otherwise, keep it to be -1;
						paymentAmountFieldId = field.field_id;
						break;
					}
				}
			}
			return paymentAmountFieldId;
		}

		/// <summary>
		/// Builds payment info for each payment-collecting user task and message start event in the
		/// process and its subprocesses, keyed by StepId.
		/// </summary>
		private void ConstructPaymentForPreview()
		{
			this._preveiwStepPaymentInfo = new Dictionary<int, WebCommonCtrls.PaymentBuildInfo>();
			// Get all of the steps for a particular form. (including collection of sub process) For those user task and start event (message type), they can have payment.
			IEnumerable<StepDC> steps = _bpProcessInfo.ProcessList.SelectMany(bp => bp.RoutingObject.StepList).Where(st => st.StepType == "userTask" || (st.StepType == "startEvent" && st.StepSubType == "message"));
			IEnumerable<StepDC> subSteps = _bpProcessInfo.ProcessList.SelectMany(bp => bp.SubProcessDCList).SelectMany(sp => sp.RoutingObject.StepList).Where(st => st.StepType == "userTask" || (st.StepType == "startEvent" && st.StepSubType == "message"));
			IEnumerable<StepDC> allSteps = steps.Concat(subSteps);
			IEnumerable<payment_gateway> paymentGateways = FormsAppContext.Current.OptionRepository.GetPaymentGateways();
			// Get all of the fields for this particular form
			IEnumerable<cf_fields> fieldsInForm = this._FormEntity.GetFieldListByFormId();
			foreach (QuaraZo.SharedServices.DataContracts.StepDC step in allSteps)
			{
				// Each step's definition JSON is deserialized to find out whether it collects
				// payment.
				FlowObject stepJson = (FlowObject)jsonSer.DeserializeObject(typeof(FlowObject), step.DefinitionJson);
				if (stepJson is StartEvent startEvent && startEvent.IsPaymentCollected)
				{
					// The account id comes from PaymentAccountId, or from migrating PaymentAccount
					// when that is null; steps whose gateway is no longer among the configured
					// gateways are skipped.
					int paymentAccountId = int.Parse(startEvent.PaymentAccountId ?? FormGenereatorHelper.migrateToPaymentAccountId(startEvent.PaymentAccount));
					payment_gateway paymentGateway = paymentGateways.FirstOrDefault(pg => pg.id == paymentAccountId);
					if (paymentGateway != null)
					{
						decimal paymentAmount;
						decimal.TryParse(string.Format(CultureInfo.InvariantCulture, "{0}", startEvent.TotalAmount), System.Globalization.NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out paymentAmount);
						int paymentAmountFieldId = GetPaymentAmountForPreview(fieldsInForm, startEvent.TotalAmount);
						if (paymentGateway.gateway_type == PaymentGateway.AuthorizeGateway)
						{
							// AuthorizeGateway steps use the Authorize builder, which throws on an
							// insecure connection; any other gateway type uses the Braintree
							// builder.
							this._preveiwStepPaymentInfo.Add(startEvent.StepId, ConstructAuthorizeNetInfo(paymentGateway, paymentAmount, paymentAmountFieldId));
						}
						else
						{
							this._preveiwStepPaymentInfo.Add(startEvent.StepId, ConstructPaypalBrainTreeInfo(paymentGateway, paymentAmount, paymentAmountFieldId));
						}
					}
				}
				else if (stepJson is UserTask userTask && userTask.IsPaymentCollected)
				{
					int paymentAccountId = int.Parse(userTask.PaymentAccountId ?? FormGenereatorHelper.migrateToPaymentAccountId(userTask.PaymentAccount));
					payment_gateway paymentGateway = paymentGateways.FirstOrDefault(pg => pg.id == paymentAccountId);
					if (paymentGateway != null)
					{
						decimal paymentAmount;
						decimal.TryParse(string.Format(CultureInfo.InvariantCulture, "{0}", userTask.TotalAmount), System.Globalization.NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out paymentAmount);
						int paymentAmountFieldId = GetPaymentAmountForPreview(fieldsInForm, userTask.TotalAmount);
						if (paymentGateway.gateway_type == PaymentGateway.AuthorizeGateway)
						{
							this._preveiwStepPaymentInfo.Add(userTask.StepId, ConstructAuthorizeNetInfo(paymentGateway, paymentAmount, paymentAmountFieldId));
						}
						else
						{
							this._preveiwStepPaymentInfo.Add(userTask.StepId, ConstructPaypalBrainTreeInfo(paymentGateway, paymentAmount, paymentAmountFieldId));
						}
					}
				}
			}
		}
		#endregion
	}


}
