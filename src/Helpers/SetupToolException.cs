/*
 * An exception carrying a user-facing message together with an error type, plus optional format
 * arguments kept in MessageParams.
 */
using System;

namespace SetupTool.Helpers
{
    class SetupToolException : Exception
    {
        public string ApiErrorMessage;

        public SetupToolErrorType ApiErrorType;

        public Object[] MessageParams;

        /// <summary>
        /// Private, so every instance is built with both a message and an error type.
        /// </summary>
        private SetupToolException()
        {
        }

        public SetupToolException(string userMessage, SetupToolErrorType type)
            : base(userMessage)
        {
            ApiErrorMessage = userMessage;
            ApiErrorType = type;
        }
        public SetupToolException(string userMessage, SetupToolErrorType type, params Object[] args)
            : base(userMessage)
        {
            ApiErrorMessage = userMessage;
            ApiErrorType = type;
            MessageParams = args;
        }
    }
}
