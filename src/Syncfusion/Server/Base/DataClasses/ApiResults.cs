/*
 * Result and error shapes passed between API calls and controllers. DataResponse, ApiData and
 * ApiResponse carry a success flag with a payload or message, and ApiException carries an error
 * code. Args<T> and EntityData<T> wrap data for replies, and LogOnResponse with its extension
 * turns a sign-in outcome into status text.
 */
using System;
using System.Collections.Generic;

namespace Syncfusion.Server.Base.DataClasses
{
    public class DataResponse
    {
        public bool Success { get; set; }

        public object Value { get; set; }

        public string Message { get; set; }
    }

    public class ApiData
    {
        public bool Success { get; set; }

        public string Message { get; set; }

        public string StatusText { get; set; }
    }

    public class ApiResponse
    {
        /// <summary>
        /// ApiRequestClient sets ApiStatus from a 2xx HTTP status; Status is a separate flag that
        /// it does not set.
        /// </summary>
        public bool ApiStatus { get; set; }

        public bool Status { get; set; }

        public object Data { get; set; }
    }

    public class ApiException : Exception
    {
        /// <summary>
        /// The message is stored both as the exception message and as ErrorMessage; returnedFrom
        /// may be null.
        /// </summary>
        public ApiException(ErrorCode errorCode, string message, string returnedFrom = null) : base(message)
        {
            ErrorCode = errorCode;
            ErrorMessage = message;
            ReturnedFrom = returnedFrom;
        }

        public ErrorCode ErrorCode { get; }

        public string ErrorMessage { get; }

        public string ReturnedFrom { get; }
    }

    public enum ErrorCode
    {
        /// <summary>
        /// The value is set explicitly, so keep it unchanged when adding members.
        /// </summary>
        UserNotFoundError = 1002
    }

    /// <summary>Wraps data for a JSON reply.</summary>
    public class Args<T>
    {
        public Args(T data)
        {
            Data = data;
            // Success depends only on Data being non-null, so an empty list still counts as
            // success. For a non-nullable value type T it is always true, even for 0.
            Success = data != null;
        }

        public bool Success { get; }

        public T Data { get; }
    }

    public class EntityData<T>
    {
        public List<T> Result { get; set; }

        /// <summary>
        /// Count is set separately and is not derived from Result's length.
        /// </summary>
        public int Count { get; set; }
    }

    public enum LogOnResponse
    {
        Success,
        InvalidPassword,
        UserIsLocked,
        InvalidEmail,
        InvalidUser,
        DeletedUser
    }

    public static class LogOnResponseExtensions
    {
        /// <summary>The status text that the login actions switch on.</summary>
        public static string ToStatusText(this LogOnResponse response)
        {
            // Values not listed, including InvalidPassword, fall to "invalidpassword". InvalidUser
            // maps to "deactivateduser" and DeletedUser to "invalidusername", so callers must
            // compare against these exact strings.
            switch (response)
            {
                case LogOnResponse.Success:
                    return "validuser";
                case LogOnResponse.UserIsLocked:
                    return "throttleduser";
                case LogOnResponse.InvalidEmail:
                    return "invalidmailid";
                case LogOnResponse.InvalidUser:
                    return "deactivateduser";
                case LogOnResponse.DeletedUser:
                    return "invalidusername";
                default:
                    return "invalidpassword";
            }
        }
    }
}
