using System;
using Newtonsoft.Json.Linq;

using VGRecoveryServer.Common;

namespace GarraLin
{
	/// <summary>
	/// Wraps JSON responses from the recovery server
	/// </summary>
    public class ServerResponse
    {
        /// <summary>
        /// Defaults to the first ResponseState member until the constructor sets it; it is never
        /// changed afterwards.
        /// </summary>
        private ResponseState state;

        public JObject Response;

        public ServerResponse(JObject response)
        {
            Response = response;
            // A missing, null or whitespace-only "st" counts as ERROR, as does any text that does
            // not name a ResponseState member.
            if (PropertyExists("st"))
            {
                // Enum.TryParse is case-sensitive here and also accepts numeric strings, so "0"
                // parses to a member even if the server never sends it.
                if (!Enum.TryParse(Property("st"), out state))
                {
                    state = ResponseState.ERROR;
                }
            }
            else
            {
                state = ResponseState.ERROR;
            }
        }

        public bool Success
        {
            get
            {
                return state == ResponseState.OK;
            }
        }

        public ResponseState State
        {
            get
            {
                return state;
            }
        }

        /// <summary>
        /// Get a String property from the JSON response
        /// </summary>
        /// <param name="name">Property name (case-sensitive)</param>
        /// <returns>Value as String or null</returns>
        public string Property(string name)
        {
            // Returns null when the property is missing; throws if the token cannot be converted
            // to a string.
            return (string)Response[name];
        }

        /// <summary>
        /// Get an int property from the JSON response
        /// </summary>
        /// <param name="name">Property name (case-sensitive)</param>
        /// <returns>Value as int</returns>
        public int PropertyInt(string name)
        {
            // Throws when the property is missing, null or not convertible to int.
            return (int)Response[name];
        }

        /// <summary>
        /// Checks if a JSON property exists
        /// </summary>
        /// <param name="name">Property name (case-sensitive)</param>
        /// <returns>Truth value</returns>
        public bool PropertyExists(string name)
        {
            // A property holding only whitespace is treated as absent, so a blank "st" yields
            // ERROR.
            return Response.TryGetValue(name, out JToken value) && !string.IsNullOrWhiteSpace((string)value);
        }
    }

}
