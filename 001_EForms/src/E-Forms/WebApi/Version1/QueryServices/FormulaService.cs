/*
 * Evaluates the formula of one field against values posted from a form and returns the result as
 * storable text. CalculateFormula finds the field, loads all fields of the form, turns the posted
 * values into XML and evaluates the field with a visitor over that XML. ProcessResult then
 * converts the result according to the field type, truncates it to the field length and rewrites
 * numbers in database format.
 */
using E_Forms.Classes;
using E_Forms.Infrastructure;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Services;
using QuaraZo.FormulaParser;
using System.Collections.Generic;
using WebCommonCtrls.XML_Extensions;
using static QuaraZo.CommonUtils.Exceptions.LFFormsExceptionFactory;

namespace E_Forms.WebApi.Version1.QueryServices
{
    /// <summary>
    /// Handle formula caculating than return the caculated result
    /// </summary>
    public class FormulaService
    {
        public FormulaService()
        {
        }

        public string CalculateFormula(int formId, int populatedFieldId, int? repeatId, Dictionary<string, string> data)
        {
            cf_fields field = cf_fields.GetFieldByFormFieldId(FormsAppContext.Current, formId, populatedFieldId);
            if (field == null)
            {
                // An unknown field id raises a logged exception that carries the id.
                throw Current.NewExceptionToLog(FormsErrorCode.E_FORMS_FIELD_NOT_FOUND, populatedFieldId);
            }
            var fields = cf_fields.GetFieldListByFormId(FormsAppContext.Current, formId);

            PostVariableXmlGenerator xmlGenerator = new PostVariableXmlGenerator(FormsAppContext.Current);
            var postDataXml = xmlGenerator.GenerateXmlFromPostData(data, fields);
            FormulaEvaluatorVisitor visitor = new FormulaEvaluatorVisitor(postDataXml.ToXmlDocument());
            // A null repeat id is evaluated as repeat 0.
            EvaluationResult evalResult = visitor.Evaluate(field, repeatId.GetValueOrDefault(), fields);

            return ProcessResult(evalResult, field);
        }

        private string ProcessResult(EvaluationResult evaluationResult, cf_fields field)
        {
            string result;
            // Date and time fields get typed conversion, and date fields also honour ShowTime. All
            // other types use the generic string conversion.
            if (field.type == "date")
            {
                result = FunctionLibrary.Current.TryConvertResultAsDate(evaluationResult, field.ShowTime, "");
            }
            else if (field.type == "time")
            {
                result = FunctionLibrary.Current.TryConvertResultAsTime(evaluationResult, "");
            }
            else
            {
                result = FunctionLibrary.Current.ConvertResultToString(evaluationResult);
            }

            // A null conversion result is returned unchanged.
            if (result != null)
            {
                // we need to trim the over range character  
                int defaultLength = field.length ?? 4000;
                // With a length of 10, "12345678901" becomes "1234567890". Truncation runs before
                // number conversion, so the limit applies to the unconverted text.
                if (result.Length > defaultLength)
                {
                    result = result.Substring(0, defaultLength);
                }

                // convert parsed number to DB format.
                if (field.type == "number" ||
                    field.type == "currency"
                    )
                {
                    // Only number and currency fields are rewritten.
                    result = FormDataProcessor.ConvertFormNumberToDatabaseFormat(result, field);
                }
            }
            return result;
        }
    }
}
