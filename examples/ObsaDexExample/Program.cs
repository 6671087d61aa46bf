using ObsaDex.CloudServices.OAuthAccessTokenProvider;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace ObsaDexExample
{
    /// <summary>
    /// Signs in with the password grant and calls an ObsaDex API with the bearer token.
    /// Arguments: token URL, API URL, client id, client secret, email, password.
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length != 6)
            {
                Console.Error.WriteLine("usage: ObsaDexExample <token url> <api url> <client id> <client secret> <email> <password>");
                return 2;
            }

            var httpClient = new HttpClient();
            var config = new OAuthClientConfig(args[2], args[3], new Uri(args[0]));
            using (var provider = new ThreadSafeAccessTokenProvider(new ResourceOwnerPasswordCredentialAccessTokenProvider(config, httpClient, args[4], args[5])))
            {
                try
                {
                    var response = await httpClient.ExecuteRequestAsync(new Uri(args[1]), HttpMethod.Get, accessTokenProvider: provider);
                    Console.WriteLine(response.Body);
                    return 0;
                }
                catch (AccessTokenRequestFailedException e)
                {
                    Console.Error.WriteLine(e.Message);
                    return 1;
                }
            }
        }
    }
}
