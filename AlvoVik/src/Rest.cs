/*
 * Holds one REST call to the server: a module name, a method word, one or more parameter tables
 * and a priority flag. RestUrl and CreateUrl turn these into a path under Action.connectionUrl
 * with the session id as a query parameter, and HashToXml turns the tables into an XML body.
 * DoHttpRequest checks authentication and Decider.OkToConnect, then sends a multipart upload for
 * media creates and an XML request otherwise; TryRequestWithRetry repeats it up to a count.
 * HandleServerException maps error statuses onto shared State and Action flags and decides whether
 * a retry is worthwhile. Processed is read and written under a lock.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Net;
using System.Text;
using System.Xml;
using System.IO;

namespace AlvoVik
{
    public class Rest
    {
        /// <summary>
        /// Guards m_bProcessed and nothing else.
        /// </summary>
        private readonly object m_processedLock = new object();
        /// <summary>
        /// Key in a parameter table whose value, when it is an Image, is uploaded as a bitmap file
        /// part.
        /// </summary>
        public const string keyImage = "image";
        private string module;
        private string method;
        /// <summary>
        /// Each element is cast to Hashtable where it is used; more than one element makes the call
        /// a batch, with a batch.xml path and a wrapping element.
        /// </summary>
        private ArrayList parameters;
        private bool priority;
        /// <summary>
        /// Set to "" before each XML request and to null if the response body cannot be read.
        /// </summary>
        public string serverResponse;
        private bool m_bProcessed = false;
        /// <summary>
        /// Shown by ToString; MultipartMimeHttpRequest sets it to 5000 when a file's timestamp does
        /// not match.
        /// </summary>
        private int m_retryCount = 0;

        public int Size
        {
            get
            {
                int size = 0;
                try
                {
                    // A null list throws here and the catch turns it into 0.
                    size = parameters.Count;
                }
                catch (Exception) { }
                return size;
            }
        }

        /// <summary>
        /// Declared without override, so it runs only through a Rest-typed reference such as the
        /// call in HandleServerException. A null module or method makes ToUpper throw, and the
        /// fallback text is returned.
        /// </summary>
        public string ToString()
        {
            try
            {
                string res = "";
                res += "module: ";
                res += module.ToUpper();
                res += " method: ";
                res += method.ToUpper();
                if (parameters.Count > 0)
                {
                    res += " parameters: ";
                    // Only the first table is described; for device_log the label is written but
                    // the table's contents are left out.
                    Hashtable item = (Hashtable)parameters[0];
                    if (module != "device_log")
                    {
                        res += Hash.ToXml(item);
                    }
                }
                res += " Retry count: ";
                res += m_retryCount.ToString();
                return res;
            }
            catch (Exception e)
            {
                Logger.Log("Rest.ToString()", e);
                return "Rest.ToString() failure";
            }
        }

        public int RetryCount
        {
            get { return m_retryCount; }
            set { m_retryCount = value; }
        }

        public bool Processed
        {
            get
            {
                bool result;
                lock (m_processedLock) { result = m_bProcessed; }
                return result;
            }
            set
            {
                lock (m_processedLock) { m_bProcessed = value; }
            }
        }

        public Rest()
        {
            module = null;
            method = null;
            parameters = null;
            priority = false;
            Processed = false;
        }

        public string UniqueId()
        {
            try
            {
                // Batches, empty lists and tables without unique-id all give null.
                if (parameters != null && parameters.Count == 1)
                {
                    Hashtable item = (Hashtable)parameters[0];
                    if (item.Contains("unique-id")) { return item["unique-id"].ToString(); }
                }
            }
            catch (Exception e) { Logger.Log("Rest.UniqueId", e); }
            return null;
        }

        /// <summary>
        /// Examples with module "contact": method "get" gives "contacts/sync", "create" gives
        /// "contacts", and "update" with id 42 gives "contacts/42.xml". A module with a slash such
        /// as "album/photo" and id 42 gives "album/42/photos".
        /// </summary>
        public string RestUrl()
        {
            if (method == "send" || method == "get")
            {
                return RestName(module) + "/sync";
            }

            // Taken from the raw module name; RestName only swaps '-' for '_', which keeps lengths
            // equal, so this offset is still valid for the Insert below.
            int slashOffset = module.IndexOf("/");
            if (method == "create" && slashOffset == -1)
            {
                return RestName(module);
            }

            int id = -1;
            if (parameters != null && parameters.Count == 1)
            {
                Hashtable hash = (Hashtable)parameters[0];
                // This parse is not guarded, so a non-integer id throws out of RestUrl; CreateUrl
                // catches that and returns null, failing the request.
                if (hash.Contains("id")) { id = int.Parse(hash["id"].ToString()); }
                else if (hash.Contains("unique-id"))
                {
                    try
                    {
                        id = Int32.Parse(hash["unique-id"].ToString());
                    }
                    catch (Exception e)
                    {
                        // A non-integer unique-id falls back to -1, giving the collection path.
                        Logger.Log("Rest.RestUrl uniqueId is non-integer", e);
                        id = -1;
                    }
                }
            }
            // With no usable id, or with a batch, the path is the collection, for example
            // "contacts".
            if (id == -1) return RestName(module);
            else
            {
                if (slashOffset != -1)
                {
                    String restModule = RestName(module);
                    // Puts the id after the first segment: "album/photos" with slash offset 5
                    // becomes "album/42/photos", and CreateUrl then adds ".xml".
                    restModule = restModule.Insert(slashOffset, "/" + id.ToString());
                    return restModule;
                }
                else
                {
                    // Ending in ".xml" here stops CreateUrl from adding a second one.
                    return RestName(module) + "/" + id.ToString() + ".xml";
                }
            }
        }


        public Rest(string moduleIn, string methodIn, ArrayList parametersIn, bool priorityIn)
        {
            module = moduleIn;
            method = methodIn;
            parameters = parametersIn;
            priority = priorityIn;
            Processed = false;
        }

        public Rest(string moduleIn, string methodIn, Hashtable parametersIn, bool priorityIn)
        {
            module = moduleIn;
            method = methodIn;
            // A single table becomes a one-element list, so Size is 1 and the call is never a
            // batch.
            parameters = new ArrayList();
            parameters.Add(parametersIn);
            priority = priorityIn;
            Processed = false;
        }

        /// <summary>
        /// Hyphens become underscores and an "s" is appended, unless the name ends in "media" or
        /// starts with "sync" or "share": "calendar-event" gives "calendar_events", while "media"
        /// and "sync" are returned as they are.
        /// </summary>
        public static string RestName(string name)
        {
            name = name.Replace("-", "_");
            if (name.EndsWith("media") || name.StartsWith("sync") || name.StartsWith("share"))
            {
                return name;
            }
            return name + "s";
        }

        public string RestName()
        {
            return RestName(module);
        }

        public bool TryRequestWithRetry()
        {
            return TryRequestWithRetry(3);
        }

        public bool TryRequestWithRetry(int tryCount)
        {
            try
            {
                bool result = false;
                // Stops at the first success, with no pause between attempts; a tryCount of zero
                // or less makes no attempt and returns false.
                for (int i = 0; i < tryCount; i++)
                {
                    if (DoHttpRequest())
                    {
                        result = true;
                        break;
                    }
                    Logger.Log("Rest.TryRequestWithRetry failure", Logger.DebugLevel.Error);
                }
                return result;
            }
            catch (Exception e)
            {Logger.Log("Rest.TryRequestWithRetry", e);}
            return false;
        }

        public bool DoHttpRequest()
        {
            // Returns false without sending anything, so TryRequestWithRetry uses up all its
            // attempts at once while offline or unauthenticated.
            if (!State.Authenticated || !Decider.OkToConnect())
            {return false;}
            // A create on any module whose name ends in "media" is sent as a multipart upload;
            // every other call goes as XML.
            if (module.EndsWith("media") && method == "create")
            {return MultipartMimeHttpRequest();}
            return XmlHttpRequest();
        }

        /// <summary>
        /// An update of contact 42 gives connectionUrl + "/contacts/42.xml?_session_id=" + the
        /// session id; includeParameters then appends the first table's entries as query pairs.
        /// </summary>
        private string CreateUrl(bool includeParameters)
        {
            try
            {
                // "invalid" is written by MultipartMimeHttpRequest on a 302; throwing makes this
                // method return null, so the request fails without contacting the server.
                if (Action.sessionId == "invalid") { throw new Exception("Invalid session id for rest call");}
                StringBuilder urlBuilder = new StringBuilder();
                urlBuilder.Append(Action.connectionUrl);
                urlBuilder.Append('/');
                urlBuilder.Append(RestUrl());
                // A batch appends "/batch.xml" to the collection path, for example
                // "contacts/batch.xml".
                if (parameters != null && parameters.Count > 1)
                {
                    urlBuilder.Append("/batch.xml");
                }
                else if (!urlBuilder.ToString().EndsWith(".xml"))
                {
                    urlBuilder.Append(".xml");
                }
                urlBuilder.Append("?_session_id=");
                urlBuilder.Append(Action.sessionId);
                // Only the first parameter item goes into the query string; values are URL
                // encoded, so delimiters in them stay part of the value.
                if (includeParameters && parameters != null && parameters.Count > 0)
                {
                    Hashtable item = (Hashtable)parameters[0];
                    if (item != null && item.Count > 0)
                    {
                        foreach (DictionaryEntry entry in item)
                        {
                            urlBuilder.Append('&');
                            urlBuilder.Append(entry.Key);
                            urlBuilder.Append('=');
                            urlBuilder.Append(Uri.EscapeDataString(Convert.ToString(entry.Value)));
                        }
                    }
                }
                return urlBuilder.ToString();
            }
            catch (Exception e) { Logger.Log("Rest.CreateUrl", e); }
            return null;
        }

        /// <summary>
        /// Hides only the session value and keeps any later parameters:
        /// "x.xml?_session_id=abc&amp;q=1" becomes "x.xml?_session_id=***&amp;q=1". A null passes
        /// through, and a URL without the key is returned unchanged.
        /// </summary>
        private static string RedactSession(string url)
        {
            if (url == null) { return null; }
            const string sessionKey = "_session_id=";
            int start = url.IndexOf(sessionKey);
            if (start == -1) { return url; }
            start += sessionKey.Length;
            int end = url.IndexOf('&', start);
            return url.Substring(0, start) + "***" + (end == -1 ? "" : url.Substring(end));
        }

        public bool XmlHttpRequest()
        {
            bool result = false;
            try
            {
                // Reads and any module starting with "sync" carry the first table in the query
                // string; other calls carry the tables in the body.
                bool shouldUseGetParameters = (method == "read" || module.StartsWith("sync"));
                String requestUrl = CreateUrl(shouldUseGetParameters);
                if (requestUrl == null) { throw new Exception("Cannot create URL"); }
                serverResponse = "";
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestUrl);
                if (parameters.Count > 0)
                {
                    // Adds five seconds per table to the default timeout, so three tables add
                    // 15000 ms.
                    request.Timeout += (parameters.Count * 5 * 1000);
                }
                request.UserAgent = State.userAgent;
                request.ContentType = "application/xml";
                request.Accept = "application/xml";


                // An unknown method word throws; the outer catch logs it and the call returns
                // false.
                switch (method)
                {
                    case "read":
                    case "get":
                        request.Method = "GET"; break;
                    case "create":
                    case "send":
                        request.Method = "POST"; break;
                    case "update":
                        request.Method = "PUT"; break;
                    case "destroy":
                        request.Method = "DELETE"; break;
                    default:
                        throw new Exception();
                }

                // Built for every method, but the body is written only for POST and PUT.
                string xmlBody = HashToXml();
                HttpWebResponse response = null;


                Logger.Log("Rest.XmlHttpRequest: trying REST url: " + RedactSession(requestUrl));

                try
                {
                    if (xmlBody.Length > 0 && request.Method != "GET" && request.Method != "DELETE")
                    {
                        if (xmlBody.StartsWith("<sync/resync"))
                        {
                            // A body beginning with "<sync/resync" is replaced by a single space,
                            // so that POST carries one byte instead of the XML.
                            xmlBody = " ";
                        }
                        Logger.Log("raw rest: " + xmlBody);
                        System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
                        byte[] post_data = encoding.GetBytes(xmlBody);
                        // Uses the UTF-8 byte count rather than the character count; "é" counts as
                        // two.
                        request.ContentLength = post_data.Length;
                        Stream stream = request.GetRequestStream();
                        stream.Write(post_data, 0, post_data.Length);
                        stream.Close();

                    }
                    // HttpWebRequest throws WebException for error statuses, so those go to
                    // HandleServerException below.
                    response = (HttpWebResponse)request.GetResponse();
                    try
                    {
                        StreamReader reader = new StreamReader(response.GetResponseStream(), new UTF8Encoding());
                        StringBuilder builder = new StringBuilder(reader.ReadToEnd());
                        reader.Close();
                        serverResponse = builder.ToString();
                    }
                    catch(Exception e)
                    {
                        serverResponse = null; result = false;
                        Logger.Log("Rest.HttpWebRequest GetResponse", e);
                        // This plain Exception is caught by the general catch below, which logs it
                        // and leaves result false.
                        throw new Exception("Error getting response from server");
                    }

                    // Only 200 and 201 count; another success code such as 204 returns false and
                    // leaves Processed unchanged.
                    if ((int)response.StatusCode == 200 || (int)response.StatusCode == 201)
                    {
                        // not really sure we need this, but we noted sometimes a httpwebresponse is 200 with errors in them....
                        if (serverResponse.Length > 3 && request.Method != "GET")
                        {
                            try
                            {
                                Logger.Log("Rest.XmlHttpRequest error code in body " + serverResponse, Logger.DebugLevel.Error);
                            }
                            catch { }
                        }
                        Logger.Log("Rest.XmlHttpRequest succeeded " + response.Headers["Status"]);
                        result = true;
                        Processed = true;
                    }
                }
                catch (WebException e)
                {
                    // Cleared even when the error ends up reported as success below.
                    Processed = false;
                    Logger.Log("Rest.XmlHttpRequest", e);
                    Logger.Log(request.Method + " " + RedactSession(requestUrl) + " " + xmlBody);
                    // HandleServerException returns true only for errors it does not recognize,
                    // and only those fail here; the others are reported as success, so the item
                    // is not retried.
                    bool worthRetrying = HandleServerException(e);
                    if (worthRetrying) { result = false; } else { result = true; }
                }
                catch (Exception e) { Logger.Log("Rest.XmlHttpRequest", e); }
                finally
                {
                    // Closing the response releases the connection whatever the outcome.
                    if (response != null)
                    {
                        try { response.Close(); response = null; }
                        catch (Exception er) { response = null; Logger.Log("Rest.XmlHttpRequest failed on response.Close()", er); }
                    }
                }
            }
            catch (Exception e) { Logger.Log("Rest.XmlHttpRequest outer", e); }
            return result;
        }

        /// <summary>
        /// Reads the "Status" header of the error response. 401 and 403 end authentication and
        /// clear the queue, with 403 also setting banned; 406, 422 and 500 abort; 503 marks the
        /// server unavailable. Each of these returns false, as does any exception inside this
        /// method, and only an unmatched status returns true.
        /// </summary>
        private bool HandleServerException(WebException exception)
        {
            try
            {
                String response = "";
                if (exception.Response != null)
                {
                    try { response = exception.Response.Headers["Status"]; }
                    catch (Exception) { }
                    try { Logger.Log(exception.Response.Headers.ToString()); }
                    catch (Exception) { }
                }
                // A missing header or response leaves an empty string, so a timeout returns true
                // unless its message mentions 503.
                if (response == null) { response = ""; }
                if (response.StartsWith("401") || response.StartsWith("403"))
                {
                    State.Authenticated = false;
                    State.AuthenticationFailed = true;
                    Action.ClearQueue();
                    if (response.StartsWith("403")) { Action.banned = true; return false; }

                    return false;
                }
                else if (response.StartsWith("500") && parameters.Count > 1) { return false; }
                else if (response.StartsWith("406") || response.StartsWith("422") || response.StartsWith("500"))
                {
                    Logger.Log("Rest.XmlHttpRequest protocol error, aborting request. Item NOT processed: " + ToString(), exception);
                    return false;
                }
                else if (response.StartsWith("503") || exception.Message.IndexOf("503") != -1)
                {
                    State.ServerUnavailable = true;
                    State.Authenticated = false;
                    return false;
                }
                return true;
            }
            catch (Exception e) { Logger.Log("Rest.HandleServerException", e); }
            return false;
        }

        public void WriteImageStream(MultiPartFormOutputStream output, Hashtable item)
        {
            try
            {
                // Anything that is not an Image writes no part.
                if (!(item[keyImage] is System.Drawing.Image)) { return; }

                MemoryStream stream = new MemoryStream();
                Utility.SaveBitmapToStream((item[keyImage] as System.Drawing.Bitmap), stream);
                // Saving leaves the stream at its end; rewinding lets writeFile read the bitmap
                // from the start.
                stream.Position = 0;
                String mime = (String)Action.mimeHash["bmp"];
                // Always sent with the "bmp" mime type and the fixed file name "contact.bmp".
                output.writeFile("media[file]", mime, "contact.bmp", stream);
            }
            catch (Exception e)
            {Logger.Log("Rest.WriteImageStream", e);}

        }

        public bool MultipartMimeHttpRequest()
        {
            bool result = false;
            try
            {
                // Fields travel as multipart parts, so the URL carries only the session id.
                string restUrl = CreateUrl(false);
                if (restUrl == null) { throw new Exception("Cannot create Url string"); }
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(restUrl);
                request.UserAgent = State.userAgent;

                var boundary = MultiPartFormOutputStream.createBoundary();
                request.ContentType = MultiPartFormOutputStream.getContentType(boundary);
                request.Accept = "*/*";
                request.Method = "POST";
                request.KeepAlive = false;
                // With redirects off, a 302 reaches the status check below instead of being
                // followed.
                request.AllowAutoRedirect = false;
                request.AllowWriteStreamBuffering = true;
                HttpWebResponse response = null;
                Stream rs = null;
                try
                {
                    rs = request.GetRequestStream();
                    MultiPartFormOutputStream mpos = new MultiPartFormOutputStream(rs, boundary);
                    Hashtable item = (Hashtable)parameters[0];
                    // SetUniqueId is called only for items that carry no image.
                    if (!(item[keyImage] is System.Drawing.Image))
                    {
                        AlvoVik.File.SetUniqueId(item);
                    }
                    foreach (DictionaryEntry entry in item)
                    {
                        // Skips entries with null or empty keys or values, and the "module" key,
                        // the same filter RecurseHashToXml uses.
                        if (entry.Key != null && entry.Key.ToString().Length > 0 && entry.Value != null && entry.Value.ToString().Length > 0 && (string)entry.Key != "module")
                        {
                            // "unique-id" becomes the part "media[unique_id]".
                            string key = entry.Key.ToString().Replace("-", "_");
                            // found our file, do our special multipart
                            if (key == "file")
                            {
                                String file = entry.Value.ToString();
                                Logger.Log("Multipart MIME uploading section, file:  " + file);
                                Hashtable fileParam = new Hashtable();
                                fileParam["file"] = file;

                                FileInfo fileInfo = new FileInfo(file);
                                int uploadTimestamp = Utility.Epoch(fileInfo.CreationTime);
                                // The file's creation time, converted by Utility.Epoch, must match
                                // item["timestamp"] as text; a missing timestamp throws here as
                                // well, and either failure ends up in the general catch with
                                // result false.
                                if (uploadTimestamp.ToString() != item["timestamp"].ToString())
                                {
                                    RetryCount = 5000;
                                    throw new Exception("Rest.MultipartMimeHttpRequest: rest timestamp parameter does not match file timestamp.");
                                }
                                FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                                // Text after the last dot, lower-cased: "IMG_01.JPG" gives "jpg".
                                // With no dot, LastIndexOf gives -1, so the whole path becomes the
                                // extension and the lookup below throws.
                                string extension = file.Substring(file.LastIndexOf(".") + 1);
                                extension = extension.ToLower();
                                if (!Action.mimeHash.Contains(extension)) { throw new Exception("No mime type for file extension"); }
                                String mime = (String)Action.mimeHash[extension];
                                // The full path is sent as the part's file name.
                                mpos.writeFile("media[file]", mime, file, fileStream);
                                Logger.Log("Multipart MIME uploaded file section");
                            }
                            else if (key == keyImage)
                            {
                                WriteImageStream(mpos, item);
                            }
                            else
                            {
                                mpos.writeField("media[" + key +"]", entry.Value.ToString());
                            }
                        }
                    }
                    // The body is finished and the request stream closed before GetResponse is
                    // called.
                    mpos.close();
                    Logger.Log("Multipart MIME output.close()");
                    rs.Flush();
                    Logger.Log("Multipart MIME send.Flush()");
                    rs.Close();
                    Logger.Log("Multipart MIME send.Close()");
                    response = (HttpWebResponse)request.GetResponse();
                    Logger.Log("Multipart MIME GetResponse()");

                    if ((int)response.StatusCode == 200 || (int)response.StatusCode == 201)
                    {
                        result = true;
                        Logger.Log("Multipart MIME uploaded with 200 or 201  ");
                        // must set the id of the item to the id that 
                        // the server gave it back to us.
                        try
                        {
                            String location = response.Headers["Location"];
                            // Keeps the last path segment of Location, so a Location ending in
                            // "/media/57" sets id "57"; a missing header throws, which is logged,
                            // and result stays true.
                            location = location.Substring(location.LastIndexOf('/') + 1);
                            item["id"] = location;
                        }
                        catch
                        {
                            Logger.Log("MPMRest error getting new item id");
                        }
                    }

                    // Counts a sync error and marks the session invalid, so CreateUrl refuses
                    // later calls until sessionId is replaced; result stays false.
                    if ((int)response.StatusCode == 302)
                    {
                        State.SyncErrorCount++;
                        Action.sessionId = "invalid";
                        Logger.Log("Multipart MIME exception:  unauthorized", Logger.DebugLevel.Error);
                    }
                }
                catch (WebException e)
                {
                    Logger.Log("Rest.MultipartMimeHttpRequest", e);
                    bool worthRetrying = HandleServerException(e);
                    // Unlike XmlHttpRequest, a recognized error also leaves result false here, so
                    // the upload is not counted as done.
                    if (worthRetrying) { result = false; }
                }
                catch (Exception e) { Logger.Log("MultipartMimeRequest 2", e); }
                finally
                {
                    if (response != null) { response.Close(); response = null; }
                    if (rs != null) { rs.Close(); }
                }
            }
            catch (Exception e) { Logger.Log("MultipartMimeRequest Outer", e); }
            return result;
        }

        /// <summary>
        /// Two contact tables give
        /// &lt;contacts&gt;&lt;contact&gt;…&lt;/contact&gt;&lt;contact&gt;…&lt;/contact&gt;&lt;/contacts&gt;;
        /// one table gives a bare &lt;contact&gt;…&lt;/contact&gt;. No XML declaration is written.
        /// </summary>
        private string HashToXml()
        {
            if (parameters == null) { return ""; }

            StringBuilder stringBuilder = new StringBuilder();
            try
            {
                StringWriter stringWriter = new StringWriter(stringBuilder);
                XmlTextWriter xmlWriter = new XmlTextWriter(stringWriter);
                if (parameters.Count > 1)
                {
                    xmlWriter.WriteStartElement(RestName());
                }
                foreach (Hashtable item in parameters)
                {
                    xmlWriter.WriteStartElement(module);
                    RecurseHashToXml(xmlWriter, item);
                    xmlWriter.WriteEndElement();
                }
                if (parameters.Count > 1)
                {
                    xmlWriter.WriteEndElement();
                }
            }
            // A body that could not be written whole is not sent: the null fails the request.
            catch (Exception) { return null; }

            return stringBuilder.ToString();
        }

        private bool ShouldCdata(string input)
        {
            // The limit is strict: exactly 100 characters are written as escaped text.
            if (input.Length > 100)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// An end marker in the text splits it into two CDATA sections, which read back as the same text.
        /// </summary>
        private static void WriteCData(XmlTextWriter writer, string text)
        {
            // For example, "a]]>b" is written as <![CDATA[a]]]]><![CDATA[>b]]>.
            writer.WriteRaw("<![CDATA[" + text.Replace("]]>", "]]]]><![CDATA[>") + "]]>");
        }

        /// <summary>
        /// Strings become text, or CDATA when long; tables become one child element per entry. Any
        /// other type writes nothing.
        /// </summary>
        private void RecurseHashToXml(XmlTextWriter writer, object item)
        {
            if (item is string)
            {
                if (ShouldCdata(item.ToString()))
                {
                    WriteCData(writer, item.ToString());
                    return;
                }
                else
                {
                    writer.WriteString(item.ToString());
                    return;
                }
            }
            if (item is Hashtable)
            {
                Hashtable hash = (Hashtable)item;
                foreach (DictionaryEntry entry in hash)
                {
                    // Entries with empty values are dropped, so {"name": ""} writes no name
                    // element.
                    if (entry.Key != null && entry.Key.ToString().Length > 0 && entry.Value != null && entry.Value.ToString().Length > 0 && (string)entry.Key != "module")
                    {
                        if (entry.Value is Hashtable)
                        {
                            writer.WriteStartElement(entry.Key.ToString());
                            RecurseHashToXml(writer, entry.Value);
                            writer.WriteEndElement();
                        }
                        else if (entry.Value is ArrayList)
                        {
                            ArrayList al = (ArrayList)entry.Value;
                            foreach (Object t in al)
                            {
                                writer.WriteStartElement(entry.Key.ToString());
                                // A list under key "tag" holding "a" and "b" writes
                                // <tag>a</tag><tag>b</tag>. A null list element throws, and
                                // HashToXml then returns null.
                                RecurseHashToXml(writer, t.ToString());
                                writer.WriteEndElement();
                            }
                        }
                        else
                        {
                            // Keys ending in _data or -data are always wrapped in CDATA, whatever
                            // their length.
                            if (entry.Key.ToString().EndsWith("_data") || entry.Key.ToString().EndsWith("-data"))
                            {
                                writer.WriteStartElement(entry.Key.ToString());
                                WriteCData(writer, entry.Value.ToString());
                                writer.WriteEndElement();
                            }
                            else
                            {
                                // Scalar values are written through ToString as escaped text,
                                // never as CDATA, even when long; an int 5 becomes
                                // <count>5</count>.
                                writer.WriteElementString(entry.Key.ToString(), entry.Value.ToString());
                            }
                        }
                    }
                }
            }
        }
    }
}
