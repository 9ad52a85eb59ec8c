// Stand-in for the WordPressPCL package, which the package registry does not serve. It holds only
// the members that src/wordpress_connect.cs calls and does real HTTP against the site's REST API:
// GET {base}/wp/v2/pages and {base}/wp/v2/media, and POST {base}/jwt-auth/v1/token for a token.
// Every await uses ConfigureAwait(false), since the caller blocks on .Result on the UI thread.
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WordPressPCL.Models
{
    public enum AuthMethod { None, JWT }
}

namespace WordPressPCL
{
    public class WordPressClient
    {
        private readonly HttpClient http = new HttpClient();
        private readonly string base_uri;
        private string token;

        public WordPressClient(string uri)
        {
            base_uri = uri.TrimEnd('/');
            Pages = new Endpoint(this, "wp/v2/pages");
            Media = new Endpoint(this, "wp/v2/media");
        }

        public Models.AuthMethod AuthMethod { get; set; }
        public Endpoint Pages { get; }
        public Endpoint Media { get; }

        public async Task RequestJWToken(string username, string password)
        {
            string body = JsonConvert.SerializeObject(new { username, password });
            HttpResponseMessage response = await http.PostAsync(base_uri + "/jwt-auth/v1/token",
                new StringContent(body, Encoding.UTF8, "application/json")).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            token = (string)JObject.Parse(text)["token"];
        }

        internal async Task<IEnumerable<JObject>> get_all(string path, bool with_auth, bool embed)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, base_uri + "/" + path + (embed ? "?_embed" : ""));
            if (with_auth)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            HttpResponseMessage response = await http.SendAsync(request).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return JArray.Parse(text).Children<JObject>();
        }
    }

    public class Endpoint
    {
        private readonly WordPressClient client;
        private readonly string path;

        internal Endpoint(WordPressClient owner, string endpoint_path)
        {
            client = owner;
            path = endpoint_path;
        }

        public Task<IEnumerable<JObject>> GetAll(bool withAuth = false, bool embed = false)
        {
            return client.get_all(path, withAuth, embed);
        }
    }
}
