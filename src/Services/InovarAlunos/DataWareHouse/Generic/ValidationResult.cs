/*
 * Carries the outcome of a validation: a pass flag, coded errors with a message and optional
 * suggestion, and non-blocking warnings, with shortcuts for a pass and for a single-error failure.
 */
using System.Collections.Generic;

namespace galnevex.API.Services.InovarAlunos.DataWareHouse.Generic
{
    public class ValidationResult
    {
        public bool IsValid { get; set; }
        public List<ValidationError> Errors { get; set; } = new List<ValidationError>();
        public List<string> Warnings { get; set; } = new List<string>();

        public static ValidationResult Valid() => new ValidationResult { IsValid = true };

        /// <summary>
        /// The collection initializer adds the one error to the default Errors list rather than
        /// replacing it.
        /// </summary>
        public static ValidationResult Fail(string code, string message, string suggestion = null) =>
            new ValidationResult
            {
                IsValid = false,
                Errors = { new ValidationError { Code = code, Message = message, Suggestion = suggestion } }
            };
    }

    public class ValidationError
    {
        public string Code { get; set; }
        public string Message { get; set; }
        public string Suggestion { get; set; }
    }
}
