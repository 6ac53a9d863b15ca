using Api.Services.Entities;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Api.Services.Frameworks.Communication.Interfaces
{
    /// <summary>
    /// Provides an interface for the API http communication layer.
    /// </summary>
    public interface IRequester
    {
        /// <summary>
        /// Updates the customer details after a successful connection.
        /// </summary>
        /// <param name="customer">Customer details</param>
        void UpdateCustomer(ContextInfo<string> customer);

        /// <summary>
        /// Executes an xml request to the specified endpoint URI (synchronous).
        /// </summary>
        /// <typeparam name="TResponse">Response type</typeparam>
        /// <param name="uri">Endpoint URI</param>
        /// <returns>Response item</returns>
        TResponse ExecuteXmlRequest<TResponse>(string uri) where TResponse : class;

        /// <summary>
        /// Executes a get request to the specified endpoint URI (asynchronous).
        /// </summary>
        /// <typeparam name="TResponse">Response type</typeparam>
        /// <param name="endpoint">Endpoint</param>
        /// <param name="resilience">Policies to apply</param>
        /// <returns>Response item</returns>
        Task<TResponse> ExecuteRequestAsync<TResponse>(string endpoint, ResiliencePolicies resilience);

        /// <summary>
        /// Executes a request to the specified endpoint URI (asynchronous).
        /// </summary>
        /// <typeparam name="TRequest">Request type</typeparam>
        /// <typeparam name="TResponse">Response type</typeparam>
        /// <param name="endpoint">Endpoint</param>
        /// <param name="request">Request</param>
        /// <param name="resilience">Policies to apply</param>
        /// <returns>Response item</returns>
        Task<TResponse> ExecuteRequestAsync<TRequest, TResponse>(string endpoint, TRequest request, ResiliencePolicies resilience);

        /// <summary>
        /// Executes a request to the specified endpoint URI (asynchronous).
        /// </summary>
        /// <typeparam name="TRequest">Request type</typeparam>
        /// <typeparam name="TResponse">Response type</typeparam>
        /// <param name="endpoint">Endpoint</param>
        /// <param name="request">Request</param>
        /// <param name="requestData">Data to transmit</param>
        /// <param name="resilience">Policies to apply</param>
        /// <returns>Response item</returns>
        Task<TResponse> ExecuteRequestAsync<TRequest, TResponse>(string endpoint, TRequest request, byte[] requestData, ResiliencePolicies resilience, string contentType = "application/json");

        /// <summary>
        /// Executes a multi-request to the specified endpoint URI (asynchronous).
        /// </summary>
        /// <typeparam name="TRequest">Request type</typeparam>
        /// <typeparam name="TResponse">Response type</typeparam>
        /// <param name="endpoint">Endpoint</param>
        /// <param name="requests">Requests</param>
        /// <param name="resilience">Policies to apply</param>
        /// <returns>Response item</returns>
        Task<List<TResponse>> ExecuteMultiRequestAsync<TRequest, TResponse>(string endpoint, List<TRequest> requests, ResiliencePolicies resilience);
    }
}
