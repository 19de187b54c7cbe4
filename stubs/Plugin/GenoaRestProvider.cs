// Stand-in for the agent plug-in common library's REST provider (Torritix.Genoa.Agent.Plugin.Common.
// GenoaRestProvider): a RestSharp request to the host's server URL plus the api path.
using System.Collections.Generic;
using RestSharp;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.Genoa.Agent.Plugin.Common.GenoaRestProvider
{
    public interface IGenoaRestProvider
    {
        IRestResponse ExecuteRequest<T>(string api, IDictionary<string, string> headers, Method method, IDictionary<string, string> queryParameters, ref string body);
    }

    public sealed class GenoaRestProvider : IGenoaRestProvider
    {
        private readonly IAgent agent;
        private readonly ILog log;

        public GenoaRestProvider(IAgent agent, ILog log)
        {
            this.agent = agent;
            this.log = log;
        }

        /// <summary>
        /// Sends the body as JSON; the response's data is read as T.
        /// </summary>
        public IRestResponse ExecuteRequest<T>(string api, IDictionary<string, string> headers, Method method, IDictionary<string, string> queryParameters, ref string body)
        {
            var request = new RestRequest(api, method);
            foreach (var header in headers ?? new Dictionary<string, string>())
            {
                request.AddHeader(header.Key, header.Value);
            }
            foreach (var parameter in queryParameters ?? new Dictionary<string, string>())
            {
                request.AddQueryParameter(parameter.Key, parameter.Value);
            }
            if (body != null)
            {
                request.AddParameter("application/json", body, ParameterType.RequestBody);
            }

            IRestResponse response = new RestClient(agent.ServerUrl).Execute<T>(request);
            log?.Trace($"GenoaRestProvider: {method} {agent.ServerUrl}{api} answered {(int)response.StatusCode} {response.ErrorMessage}");
            return response;
        }
    }
}
