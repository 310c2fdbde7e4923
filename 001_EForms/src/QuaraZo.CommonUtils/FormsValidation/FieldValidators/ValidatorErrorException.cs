using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace QuaraZo.CommonUtils.FormsValidation.FieldValidators
{
    /// <summary>
    /// What a field validator found wrong with a submitted value.
    /// </summary>
    public enum ValidatorErrorCodes
    {
        FieldError,
        Required,
        InvalidValue,
        InvalidChoice,
        InvalidNumber,
        InvalidCurrency,
        InvalidDate,
        InvalidTime,
        InvalidEmail,
        BelowMinimum,
        AboveMaximum,
        CharLimitExceeded,
        DecimalDigitsExceeded,
        PatternMismatch,
        CollectionSize,
        FileSizeExceeded,
        FileExtensionNotAllowed,
        InvalidSignature,
        InvalidLookupValue,
        InvalidRichText,
        InvalidAddress,
        InvalidGeolocation,
        InvalidTableRow,
        /// <summary>Several fields failed: see <see cref="ValidatorErrorException.GetAggregateExceptions"/>.</summary>
        AggregateErrors
    }

    /// <summary>
    /// A submitted form failed validation: the field (its label and position on the form), what was wrong, and
    /// for a file the file's name; or, as <see cref="ValidatorErrorCodes.AggregateErrors"/>, all the fields that failed.
    /// </summary>
    [Serializable]
    public class ValidatorErrorException : Exception
    {
        private readonly ValidatorErrorCodes _ValidatorCode;
        private readonly string _FieldProp;
        private readonly string _FieldPosition;
        private readonly string _FileName;
        private readonly BlockingCollection<ValidatorErrorException> _AggregateExceptions;

        /// <summary>
        /// A field failed validation.
        /// </summary>
        /// <param name="validatorCode">What was wrong.</param>
        /// <param name="fieldProp">The field's label.</param>
        /// <param name="fieldPosition">The field's position on the form.</param>
        /// <param name="message">The validator's own message, if any.</param>
        /// <param name="fileName">The file that failed, for a file field.</param>
        public ValidatorErrorException(ValidatorErrorCodes validatorCode, string fieldProp, string fieldPosition, string message = null, string fileName = null)
            : base(message ?? validatorCode.ToString())
        {
            _ValidatorCode = validatorCode;
            _FieldProp = fieldProp;
            _FieldPosition = fieldPosition;
            _FileName = fileName;
        }

        /// <summary>
        /// Several fields failed validation.
        /// </summary>
        public ValidatorErrorException(IEnumerable<ValidatorErrorException> exceptions)
            : base(ValidatorErrorCodes.AggregateErrors.ToString())
        {
            _ValidatorCode = ValidatorErrorCodes.AggregateErrors;
            _AggregateExceptions = new BlockingCollection<ValidatorErrorException>();
            foreach (ValidatorErrorException exception in exceptions)
            {
                _AggregateExceptions.Add(exception);
            }
        }

        /// <summary>What was wrong.</summary>
        public ValidatorErrorCodes GetValidatorCode()
        {
            return _ValidatorCode;
        }

        /// <summary>The fields that failed, of an aggregate error.</summary>
        public BlockingCollection<ValidatorErrorException> GetAggregateExceptions()
        {
            return _AggregateExceptions ?? new BlockingCollection<ValidatorErrorException>();
        }

        /// <summary>The field's label.</summary>
        public string GetErrorFieldProp()
        {
            return _FieldProp;
        }

        /// <summary>The field's position on the form.</summary>
        public string GetErrorFieldPosition()
        {
            return _FieldPosition;
        }

        /// <summary>The file that failed, for a file field.</summary>
        public string GetFileName()
        {
            return _FileName;
        }
    }
}
