/*
 * Sends support requests to an issue tracker over its REST API, and packs local settings and
 * recent logs into a zip for them. CreateIssue posts a fixed-project issue built by CreateNewBody
 * and returns its key. AddAttachment and AddComment then address that key under the same base
 * address, which is read once from application settings along with the Basic-auth credentials.
 * Each call builds its own HttpClient through CreateHttpClient, which reloads connector settings
 * to decide on a proxy. Errors do not escape these methods: they are logged and become null, an
 * empty path or an error string.
 */
using Connector.Common;
using Connector.Common.Settings;
using Ionic.Zip;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Ninject;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.IO;

namespace Connector.UI.Core
{
    public class Helpdesk
    {
        /// <summary>
        /// Issue-creation endpoint; per-issue URLs append "/{key}/attachments" or "/{key}/comment"
        /// to it, so a trailing slash here would produce "//" in those URLs.
        /// </summary>
        readonly string _jiraIssueCreate;
        /// <summary>
        /// Encoded as UTF-8, then Base64, and sent as the Basic Authorization value on every
        /// request.
        /// </summary>
        readonly string _credentials;

        public Helpdesk()
        {
            _credentials = Properties.Settings.Default.credentials;
            _jiraIssueCreate = Properties.Settings.Default.jiraIssueCreate;
        }

        /// <summary>
        /// Uploads the file as multipart field "file" under its bare file name. Returns null on
        /// success and a readable error message otherwise.
        /// </summary>
        public string AddAttachment(string issueNumber, string filename)
        {
            Logger.Write("Добавление вложения в задачу " + issueNumber);
            try
            {
                using (HttpClient client = CreateHttpClient(_jiraIssueCreate))
                {
                    var bytes = Encoding.UTF8.GetBytes(_credentials);
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(bytes));
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    client.DefaultRequestHeaders.Add("X-Atlassian-Token", "nocheck");

                    MultipartFormDataContent form = new MultipartFormDataContent();
                    HttpContent content = new ByteArrayContent(File.ReadAllBytes(filename));
                    FileInfo fileInfo = new FileInfo(filename);
                    string mimeType = MimeMappingStealer.GetMimeMapping(fileInfo.Name);
                    content.Headers.ContentType = MediaTypeHeaderValue.Parse(mimeType);
                    form.Add(content, "file", fileInfo.Name);
                    // For example, key HELPDESK-12 gives "{base}/HELPDESK-12/attachments".
                    string endPoint = _jiraIssueCreate + "/" + issueNumber + "/attachments";
                    // .Result blocks the calling thread; a transport failure arrives as an
                    // AggregateException, whose Message is what the catch below returns.
                    HttpResponseMessage response = client.PostAsync(endPoint, form).Result;

                    if (!response.IsSuccessStatusCode)
                    {
                        string strFault = response.Content.ReadAsStringAsync().Result;
                        // Prefers the tracker's errorMessages; otherwise returns the status number
                        // plus the raw body, such as "403 " followed by the response text.
                        return TryGetJiraError(strFault) ?? $"{(int)response.StatusCode} {strFault}";
                    }
                    return null;
                }
            }
            catch (Exception e)
            {
                Logger.Write("Ошибка добавления вложения в задачу Jira. ", e);
                // A message that is not the tracker's JSON makes TryGetJiraError return null, so
                // e.Message is returned unchanged.
                return TryGetJiraError(e.Message) ?? e.Message;
            }
        }

        /// <summary>
        /// Same contract as AddAttachment: null on success, an error string on any failure.
        /// </summary>
        public string AddComment(string issueNumber, string comment)
        {
            Logger.Write("Добавление комментария в задачу " + issueNumber);
            try
            {
                using (HttpClient client = CreateHttpClient(_jiraIssueCreate))
                {
                    var bytes = Encoding.UTF8.GetBytes(_credentials);
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(bytes));
                    client.DefaultRequestHeaders.Accept.Add(new
                    MediaTypeWithQualityHeaderValue("application/json"));
                    string endPoint = _jiraIssueCreate + "/" + issueNumber + "/comment";
                    HttpRequestMessage request = new
                    HttpRequestMessage(HttpMethod.Post, endPoint);
                    var settings = new JsonSerializerSettings
                    {
                        ContractResolver = new CamelCasePropertyNamesContractResolver()
                    };
                    // With the camel-case resolver and default null handling this serializes to
                    // {"id":null,"body":"..."}, since Id is never set here.
                    Comment c = new Comment { body = comment };
                    request.Content = new StringContent(JsonConvert.SerializeObject(c, settings), Encoding.UTF8, "application/json");
                    HttpResponseMessage response = client.SendAsync(request).Result;

                    if (!response.IsSuccessStatusCode)
                    {
                        string strFault = response.Content.ReadAsStringAsync().Result;
                        return TryGetJiraError(strFault) ?? $"{(int)response.StatusCode} {strFault}";
                    }
                    return null;
                }
            }
            catch (Exception e)
            {
                Logger.Write("Ошибка добавления комментария в задачу " + issueNumber, e);
                return TryGetJiraError(e.Message) ?? e.Message;
            }
        }

        /// <summary>
        /// Returns the saved zip path, or an empty string if any step throws, including when the
        /// Log folder next to the executable is missing.
        /// </summary>
        internal string CreateArchive(string taskNumber)
        {
            var archivePath = String.Empty;
            try
            {
                // Paths are anchored to the entry assembly's folder, not the current directory.
                var appPath = new FileInfo(Assembly.GetEntryAssembly().Location).DirectoryName;
                using (var zip = new ZipFile(System.Text.Encoding.GetEncoding(866)))
                {
                    var comarchPath = Path.Combine(appPath, "ComarchSettings.xml");
                    if (File.Exists(comarchPath))
                    {
                        // An empty directory path places each settings file at the archive root.
                        zip.AddFile(comarchPath, "");
                    }

                    var courierPath = Path.Combine(appPath, "CourierSettings.xml");
                    if (File.Exists(courierPath))
                    {
                        zip.AddFile(courierPath, "");
                    }

                    var expressPath = Path.Combine(appPath, "ExpressSettings.xml");
                    if (File.Exists(expressPath))
                    {
                        zip.AddFile(expressPath, "");
                    }

                    foreach (var file in Directory.GetFiles(Path.Combine(appPath, "Log"), "*.txt"))
                    {
                        var fileInfo = new FileInfo(file);
                        // Keeps logs created within the last seven days. A file created two days
                        // ago has a cutoff five days ahead and is added; one created eight days
                        // ago is skipped.
                        if (fileInfo.CreationTime.AddDays(7) >= DateTime.Now)
                        {
                            // Only *.txt files are collected, so earlier zips saved into this same
                            // Log folder are not archived again.
                            zip.AddFile(file, "Log");
                        }
                    }

                    // With no task number the result is Log/<timestamp>.zip, and with
                    // "HELPDESK-12" it is Log/HELPDESK-12-<timestamp>.zip. The format uses hyphens
                    // instead of colons so the name is valid on disk.
                    if (string.IsNullOrEmpty(taskNumber))
                    {
                        archivePath = Path.Combine(appPath, "Log", $"{DateTime.Now.ToString("yyyy-MM-ddTHH-mm-ss")}")+ ".zip";
                    }
                    else {
                        archivePath = Path.Combine(appPath, "Log", taskNumber) + "-" + $"{DateTime.Now.ToString("yyyy-MM-ddTHH-mm-ss")}" + ".zip";
                    }
                  
                    zip.Save(archivePath);
                }
            }
            catch (Exception e)
            {
                Logger.Write("Ошибка создания архива", e);
                archivePath = String.Empty;
            }
            return archivePath;
        }

        /// <summary>
        /// Returns the new issue key, or null on any failure, including a success response without
        /// a key; error details go only to the log.
        /// </summary>
        internal string CreateIssue(string name, string email, string phone, string issueDescription)
        {
            try
            {
                Logger.Write("Создание запроса в Jira");
                // name fills CreateNewBody's feedback parameter, so it becomes the text before the
                // phone number in customfield_11289.
                var newBody = CreateNewBody(issueDescription, name, email, phone);
                using (HttpClient client = CreateHttpClient(_jiraIssueCreate))
                {
                    var bytes = Encoding.UTF8.GetBytes(_credentials);
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", System.Convert.ToBase64String(bytes));
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, _jiraIssueCreate);
                    var settings = new JsonSerializerSettings();
                    settings.ContractResolver = new CamelCasePropertyNamesContractResolver();
                    request.Content = new StringContent(JsonConvert.SerializeObject(newBody, settings), Encoding.UTF8, "application/json");
                    var res = client.SendAsync(request).Result;
                    if (res.IsSuccessStatusCode)
                    {
                        var issue = JsonConvert.DeserializeObject<Issue>(res.Content.ReadAsStringAsync().Result);
                        if (!string.IsNullOrEmpty(issue.Key))
                        {
                            return issue.Key;
                        }
                    }
                    else
                    {
                        string err = res.Content.ReadAsStringAsync().Result;
                        string msg = TryGetJiraError(err);
                        // Thrown into this method's own catch, so the tracker's message reaches
                        // only the log and the caller receives null.
                        throw new Exception("не удалось создать запрос в Jira. "+ (msg ?? err));
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Write("Ошибка отправки запроса в сервис Jira. ", e);
            }
            return null;
        }

        /// <summary>
        /// Joins errorMessages with ". ", so ["A","B"] gives "A. B". Returns null when the text is
        /// not parseable JSON or lacks errorMessages, because the resulting exception is swallowed.
        /// An empty array yields an empty string, which the callers' ?? fallbacks keep.
        /// </summary>
        string TryGetJiraError(string exceptionMessage)
        {
            try
            {
                var err = JsonConvert.DeserializeObject<JiraError>(exceptionMessage);
                return string.Join(". ", err.errorMessages);
            }
            catch (Exception)
            { }
            return null;
        }

        /// <summary>
        /// Builds the create payload with fixed project, summary, priority, issue type and
        /// component values; callers supply only the description, contact name, email and phone.
        /// Under the camel-case resolver the keys become "fields", "project", "issuetype" and so
        /// on. The custom field names are already lower-case and stay as written.
        /// </summary>
        IssueBody CreateNewBody(string issueDescription, string feedback, string email, string phone)
        {
            return new IssueBody
            {
                Fields = new Fields
                {
                    Project = new Project { Key = "HELPDESK" },
                    Summary = "Сфера Коннектор. Запрос в тех. поддержку.",
                    Description = issueDescription,
                    Priority = new Priority { Id = "3" },
                    Issuetype = new Issuetype { Id = "10602" },
                    Components = new Component[] { new Component { Id = "12852" } },
                    customfield_11289 = feedback + ". Телефон: " + phone,
                    customfield_13180 = email
                } 
            };
        }

        /// <summary>
        /// Settings are resolved from the Ninject kernel and re-initialized on every call, so a
        /// changed proxy applies to the next request. If the settings are not ConnectorSettings,
        /// "as" yields null and the dereference throws. Every caller invokes this inside its try
        /// block, so that exception becomes their usual error result.
        /// </summary>
        HttpClient CreateHttpClient(string address)
        {
            var settings = EntryPoint.Kernel.Get<ISettingsDecorator>();
            settings.InitSettings();
 
            var result = settings.Settings as ConnectorSettings;
            if (!string.IsNullOrEmpty(result.Proxy.Url))
            {
                var proxyCredential = new NetworkCredential
                {
                    Password = result.Proxy.GetPassword(),
                    UserName = result.Proxy.UserName
                };

                // The false argument stops local addresses from bypassing the proxy. The same
                // credential is set on both the proxy and the handler, with PreAuthenticate
                // enabled.
                var prox = new WebProxy(result.Proxy.Url, false)
                {
                    UseDefaultCredentials = false,
                    Credentials = proxyCredential
                };

                var handler = new HttpClientHandler
                {
                    Proxy = prox,
                    PreAuthenticate = true,
                    UseDefaultCredentials = false,
                    Credentials = proxyCredential,

                };
                // BaseAddress has no effect on the callers, which pass absolute URLs built from
                // the same address.
                return new HttpClient(handler)
                {
                    BaseAddress = new Uri(address)
                };
            }
            else {
                return new HttpClient
                {
                    BaseAddress = new Uri(address)
                };
            }
            
        }
    }


    public class Project
    {
        public string Key { get; set; }
    }

    public class Issuetype
    {
        public string Id { get; set; }
    }

    public class Component
    {
        public string Id { get; set; }
    }

    public class Priority
    {
        public string Id { get; set; }
    }

    /// <summary>
    /// Root of the create request, serialized as {"fields":{...}}.
    /// </summary>
    public class IssueBody
    {
        public Fields Fields { get; set; }
    }

    public class Fields
    {
        public Project Project { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
        public Priority Priority { get; set; }
        public Issuetype Issuetype { get; set; }
        public Component[] Components { get; set; }
        //Текст сообщения в поле "Отзыв" сервиса Jira
        public String customfield_11289 { get; set; }
        // Электронная почта
        public String customfield_13180 { get; set; }
    }

    /// <summary>
    /// Create response. Newtonsoft matches JSON names case-insensitively, so a lower-case "key"
    /// fills Key.
    /// </summary>
    public class Issue
    {
        public string Id { get; set; }
        public string Key { get; set; }
        public string Self { get; set; }      
    }

    public class Comment
    {
        public string Id { get; set; }
        public string body { get; set; }      
    }
    /// <summary>
    /// Shape of the tracker's error body read by TryGetJiraError; any other properties in the
    /// response are ignored.
    /// </summary>
    public class JiraError
    {
        public string[] errorMessages { get; set; }
    }
}
