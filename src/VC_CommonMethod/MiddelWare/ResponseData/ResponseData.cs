using VC_BusinessAccessLayer.Models.Common;

namespace VC_CommonMethod.MiddelWare.ResponseData
{
    /// <summary>
    /// Builds the ResponseModel answers of the services: the error kinds set IsError, so the
    /// controllers answer them with 400.
    /// </summary>
    public static class ResponseData
    {
        public static ResponseModel GetSuccessResponse(object data, string message = "")
        {
            return Success(data, message);
        }

        public static ResponseModel FoundSuccessResponse(object data)
        {
            return Success(data, "Record found.");
        }

        public static ResponseModel SaveResponse(string message)
        {
            return Success(null, message);
        }

        public static ResponseModel SaveResponse(object data, string message)
        {
            return Success(data, message);
        }

        public static ResponseModel InsertResponse(object data)
        {
            return Success(data, "Record saved successfully.");
        }

        /// <summary>
        /// The default message suits a duplicate record, so pass a message for any other error.
        /// </summary>
        public static ResponseModel ErrorResponse(object data, string message = "Record already exists.")
        {
            return Error(data, message);
        }

        public static ResponseModel FailedResponse(string message)
        {
            return Error(null, message);
        }

        /// <summary>
        /// The messages go both as the data and, joined by single spaces, as the message. An empty
        /// list gives an empty message.
        /// </summary>
        public static ResponseModel FailedResponse(List<string> messages)
        {
            return Error(messages, string.Join(" ", messages));
        }

        /// <summary>
        /// Built the same way as FailedResponse, with IsError true, so a caller cannot tell "not
        /// found" from other errors by the model.
        /// </summary>
        public static ResponseModel NotFoundResponse(string message)
        {
            return Error(null, message);
        }

        private static ResponseModel Success(object data, string message)
        {
            return new ResponseModel { IsError = false, ResponseMessage = message, DataModel = data };
        }

        private static ResponseModel Error(object data, string message)
        {
            return new ResponseModel { IsError = true, ResponseMessage = message, DataModel = data };
        }
    }
}
