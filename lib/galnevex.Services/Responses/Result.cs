namespace galnevex.Services.Responses
{
    /// <summary>
    /// The outcome of an operation: whether it went well and a message for the caller.
    /// </summary>
    public class Result
    {
        public bool Ok { get; set; }
        public string Message { get; set; }

        public Result()
        {
        }

        public Result(bool ok, string message)
        {
            Ok = ok;
            Message = message;
        }

        public static Result FromOk(string message = null)
        {
            return new Result(true, message);
        }

        public static Result FromError(string message = null)
        {
            return new Result(false, message);
        }
    }

    /// <summary>
    /// An outcome that carries a value.
    /// </summary>
    public class Result<T> : Result
    {
        public T Value { get; set; }

        public Result()
        {
        }

        public Result(bool ok, string message, T value) : base(ok, message)
        {
            Value = value;
        }

        public static Result<T> FromOk(T value)
        {
            return new Result<T>(true, null, value);
        }

        public new static Result<T> FromError(string message = null)
        {
            return new Result<T>(false, message, default(T));
        }
    }
}
