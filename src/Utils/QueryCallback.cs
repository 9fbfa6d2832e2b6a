namespace RalviVan.Wrapper.Utils
{
    /// <summary>
    /// The answer to a command: Success holds the result, SetError the error's code and message.
    /// ErrorCode stays null while no error is set.
    /// </summary>
    public class QueryCallback
    {
        public enum CodeEnum
        {
            Zero = 0,
            ReadCommand = 1,
            CodeError = 2,
            GenericError = 3,
            Locked = 4,
            Error = 5
        }

        public string Success { get; set; }
        public CodeEnum? ErrorCode { get; private set; }
        public string ErrorMessage { get; private set; }

        public void SetError(CodeEnum code, string message)
        {
            ErrorCode = code;
            ErrorMessage = message;
        }
    }
}
