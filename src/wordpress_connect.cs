using System;
using System.Threading.Tasks;

namespace Apollo
{
    class wordpress_connect
    {
        /// <summary>
        /// Authenticates with a JWT before returning the client, so callers get a client that can
        /// make authenticated requests.
        /// </summary>
        private static async System.Threading.Tasks.Task<WordPressPCL.WordPressClient> GetClient()
        {
            var client = new WordPressPCL.WordPressClient("https://wordpress.example/wp-json/");
            client.AuthMethod = WordPressPCL.Models.AuthMethod.JWT;
            // The account comes from the environment, so no credentials are held in the program.
            await client.RequestJWToken(Environment.GetEnvironmentVariable("WORDPRESS_USER"), Environment.GetEnvironmentVariable("WORDPRESS_PASSWORD"));
            // will authenticate using a JSON Web Token obtained via the /wp-json/jwt-auth/v1/token endpoint, requiring the JWT Authenication WordPress plugin.
            return client;
        }


        /// <summary>
        /// Both queries are unauthenticated and block on .Result, so the calling thread waits for
        /// both to finish. The results aren't used, and the parameters are ignored.
        /// </summary>
        public void post_file_to_page(String page, String file_ptr) {
            // https://github.com/wp-net/WordPressPCL
            var cc = new WordPressPCL.WordPressClient(Environment.GetEnvironmentVariable("WORDPRESS_URL") ?? "https://vendor.example/wp-json");

            var taskQ1 = cc.Pages.GetAll(withAuth: false, embed: false);
            var postsQ1 = taskQ1.Result;
            var taskQ2 = cc.Media.GetAll(withAuth: false, embed: false);
            var postsQ2 = taskQ2.Result;
        }
    }
}
