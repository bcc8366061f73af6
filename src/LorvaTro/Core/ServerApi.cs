/*
 * Every call builds its own WebClient through Client, so calls may overlap without sharing one,
 * and each call appends a fixed path to the trimmed base URL. Lists come as JSON read by
 * DataContractJsonSerializer into the DataContract types, and a version zip comes as raw bytes
 * with optional percent progress. Describe turns the exceptions these calls throw into one
 * sentence for the user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;

namespace LorvaTro.Core
{
    /// <summary>
    /// Сервер плагинов. Каждый запрос несет ключ доступа пользователя.
    /// </summary>
    public class ServerApi
    {
        private const string KeyHeader = "X-Access-Key";

        private readonly string _accessKey;
        private readonly string _baseUrl;

        public ServerApi(string accessKey, string baseUrl)
        {
            _accessKey = accessKey;
            // A base ending in "/" would otherwise produce "//api/..." once a path is appended.
            _baseUrl = baseUrl.TrimEnd('/');
        }

        /// <summary>Открытый ключ пользователя для проверки лицензий. Незнакомый ключ доступа сервер отклоняет.</summary>
        public Task<string> GetUserPublicKeyAsync()
        {
            return Client().DownloadStringTaskAsync(_baseUrl + "/api/user/public-key");
        }

        public Task<List<ProductRecord>> GetProductsAsync()
        {
            return GetJsonAsync<List<ProductRecord>>("/api/products");
        }

        public Task<List<ProductVersion>> GetVersionsAsync(int productId)
        {
            return GetJsonAsync<List<ProductVersion>>("/api/products/" + productId + "/versions");
        }

        /// <summary>Zip версии; progress — проценты загрузки.</summary>
        public Task<byte[]> DownloadVersionAsync(int versionId, IProgress<int> progress)
        {
            WebClient client = Client();
            if (progress != null)
                client.DownloadProgressChanged += (s, e) => progress.Report(e.ProgressPercentage);
            return client.DownloadDataTaskAsync(_baseUrl + "/api/versions/" + versionId + "/file");
        }

        /// <summary>Короткое объяснение ошибки для пользователя.</summary>
        public static string Describe(Exception ex)
        {
            var web = ex as WebException;
            // A WebException with no HttpWebResponse means no HTTP answer came back, for example
            // on a refused connection or a failed name lookup, and it is reported as no
            // connection.
            var response = web == null ? null : web.Response as HttpWebResponse;

            // 401 and 403 get the access-key message; any other HTTP status, such as 404 or 500,
            // falls through to the generic text with ex.Message.
            if (response != null && (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden))
                return "Ключ доступа не принят. Проверьте ключ из письма.";

            if (web != null && response == null)
                return "Нет связи с сервером. Проверьте интернет и повторите.";

            return "Не получилось: " + ex.Message;
        }

        private WebClient Client()
        {
            var client = new WebClient { Encoding = Encoding.UTF8 };
            client.Headers[KeyHeader] = _accessKey;
            return client;
        }

        /// <summary>
        /// The string, read as UTF-8, is turned back into UTF-8 bytes because the serializer reads
        /// a stream; malformed JSON throws SerializationException to the caller.
        /// </summary>
        private async Task<T> GetJsonAsync<T>(string path)
        {
            string json = await Client().DownloadStringTaskAsync(_baseUrl + path);
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
            }
        }
    }
}
