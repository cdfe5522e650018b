/*
 * An outcome that is either valid or not, with an optional message: Ok() has none and
 * Erro(message) is invalid with its reason.
 */
namespace InovarServices.EnsinoBasico
{
    /// <summary>Whether something may be done, and why not.</summary>
    public class ValidationResult
    {
        public bool IsValid { get; }
        public string Message { get; }

        public ValidationResult(bool isValid, string message = null)
        {
            IsValid = isValid;
            Message = message;
        }

        public static ValidationResult Ok() => new ValidationResult(true);
        public static ValidationResult Erro(string message) => new ValidationResult(false, message);
    }
}
