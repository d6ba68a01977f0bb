using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;

namespace MIROVIA.Core
{
    /// <summary>
    /// The outcome of a call: a success, or a failure with its message.
    /// </summary>
    public class Response
    {
        public Response() => IsSucceeded = true;

        public Response(string message) => Message = message;

        public bool IsSucceeded { get; }

        public string Message { get; }

        /// <summary>
        /// Runs next only after a success; a failure is returned as it is.
        /// </summary>
        public async Task<Response> Valid(Func<Task<Response>> next) => IsSucceeded ? await next() : this;
    }

    public static class ResponseExtensions
    {
        /// <summary>
        /// The model's own validation (its data annotations): success, or the first failure.
        /// </summary>
        public static Response Validate<T>(this T model)
        {
            var results = new List<ValidationResult>();
            return Validator.TryValidateObject(model, new ValidationContext(model), results, true)
                ? new Response()
                : new Response(results.First().ErrorMessage);
        }

        /// <summary>
        /// Awaits the save and answers it as a success.
        /// </summary>
        public static async Task<Response> GetResponse(this Task<int> save)
        {
            await save;
            return new Response();
        }
    }
}
