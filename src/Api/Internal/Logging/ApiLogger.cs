using System;
using Intuit.Spc.Esd.Client.Common.Logging;

namespace Intuit.Spc.Esd.WinClient.Api.Internal.Logging
{
    /// <summary>
    /// The API's logger: the client's, under the API's name
    /// </summary>
    public class ApiLogger : ClientLogger
    {
        private ApiLogger(Type type) : base(type)
        {
        }

        public static new ApiLogger GetInstance(Type type)
        {
            return new ApiLogger(type);
        }
    }
}
