// Stand-in for Autodesk.Revit.Exceptions (Revit API): the exceptions the API throws.
namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.ApplicationException
    {
        public ApplicationException() { }
        public ApplicationException(string message) : base(message) { }
        public ApplicationException(string message, System.Exception innerException) : base(message, innerException) { }
        /// <summary>
        /// FunctionId is always empty in this stub; in Revit it names the internal function where
        /// the exception was raised.
        /// </summary>
        public string FunctionId => "";
    }

    public class InvalidOperationException : ApplicationException
    {
        public InvalidOperationException() { }
        public InvalidOperationException(string message) : base(message) { }
        public InvalidOperationException(string message, System.Exception innerException) : base(message, innerException) { }
    }

    public class ModificationOutsideTransactionException : InvalidOperationException
    {
        public ModificationOutsideTransactionException() { }
        public ModificationOutsideTransactionException(string message) : base(message) { }
    }

    public class ModificationForbiddenException : InvalidOperationException
    {
        public ModificationForbiddenException() { }
        public ModificationForbiddenException(string message) : base(message) { }
    }

    public class ArgumentException : ApplicationException
    {
        public ArgumentException() { }
        public ArgumentException(string message) : base(message) { }
        public ArgumentException(string message, string paramName) : base(message) { ParamName = paramName; }
        public string ParamName { get; }
    }

    public class ArgumentNullException : ArgumentException
    {
        public ArgumentNullException() { }
        public ArgumentNullException(string message) : base(message) { }
    }

    public class ArgumentOutOfRangeException : ArgumentException
    {
        public ArgumentOutOfRangeException() { }
        public ArgumentOutOfRangeException(string message) : base(message) { }
    }

    public class OperationCanceledException : ApplicationException
    {
        public OperationCanceledException() { }
        public OperationCanceledException(string message) : base(message) { }
        public OperationCanceledException(string message, System.Exception innerException) : base(message, innerException) { }
    }

    public class InternalException : ApplicationException
    {
        public InternalException() { }
        public InternalException(string message) : base(message) { }
    }
}
