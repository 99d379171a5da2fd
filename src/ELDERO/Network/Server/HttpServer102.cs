/*
 * Runs a small HTTP/1.1 server on raw sockets. HttpServer102 accepts TCP connections with
 * SocketAsyncEventArgs and hands each one to an HttpClient102, which it takes from a pool or
 * allocates. Each client receives into one fixed buffer until it holds a header ending in a blank
 * line plus Content-Length body bytes. It then parses the method, URL, query and body, and calls
 * the shared static responder delegate. The responder answers through one of the Response methods,
 * which reuse the same buffer for the outgoing bytes and close the socket once everything is sent.
 * A background loop recycles closed clients into the pool and disposes the sockets of clients that
 * received no full request in time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ELDERO.Network.Server {
    /// <summary>
    /// Holds one connection's request and response state and is reused across connections.
    /// Connected binds a socket, BeginReceiveHeader starts reading, and Recycle resets per-request
    /// fields before the object returns to the pool. The same args and buffer serve both receiving
    /// and sending, so a response overwrites the request bytes.
    /// </summary>
    public class HttpClient102 {
        /// <summary>
        /// Canned status responses keyed by code, filled once by the static constructor;
        /// Response(int) indexes it directly, so a code not added here throws KeyNotFoundException
        /// to the caller.
        /// </summary>
        static Dictionary<int, byte[]> responseTable = new Dictionary<int, byte[]>();
        /// <summary>
        /// Cached 200 status line and its byte length, copied by Response(string) ahead of the
        /// UTF-8 text.
        /// </summary>
        static byte[] response200;
        static int response200Length;
        static byte[] crlfbytes = new byte[] { (byte)'\r', (byte)'\n' };
        /// <summary>
        /// Blank-line terminator that ends an HTTP header; HeaderReceived searches the received
        /// bytes for it.
        /// </summary>
        static byte[] crlf2bytes = new byte[] { (byte)'\r', (byte)'\n', (byte)'\r', (byte)'\n' };
        static string[] httpHeaderSeparator = new[] { ": " };
        static char[] equalSeparator = new[] { '=' };
        /// <summary>
        /// ParseHeaderValues splits on either character with RemoveEmptyEntries, so a CR LF pair
        /// yields no empty entry between lines.
        /// </summary>
        static char[] crlfSeparator = new[] { '\r', '\n' };
        static char[] ampSeparator = new[] { '&' };
        static Encoding ASCII = Encoding.ASCII;
        static Encoding UTF8 = Encoding.UTF8;
        /// <summary>
        /// Shared by every client: OnReceive calls this delegate once a full request is in the
        /// buffer. Until SetResponder replaces it, EchoResponder sends the body back.
        /// </summary>
        static Action<HttpClient102> responder = EchoResponder;
        Socket socket;
        /// <summary>
        /// The one async-operation object for every receive and send on this client; its buffer is
        /// always the buffer field, and SetBuffer only moves the offset and count window inside it.
        /// </summary>
        SocketAsyncEventArgs args = new SocketAsyncEventArgs();
        byte[] buffer;
        /// <summary>
        /// Restarted by Connected; receiveTime, responseTime and ReceiveTimeouted all read its
        /// elapsed milliseconds.
        /// </summary>
        Stopwatch watch = new Stopwatch();
        /// <summary>
        /// Milliseconds from Connected until the whole request had arrived; it stays 0 until then,
        /// which is what ReceiveTimeouted tests.
        /// </summary>
        long receiveTime = 0;
        long responseTime = 0;
        Dictionary<string, string> getValues; //key=value&key=value&key=value
        Dictionary<string, string> headerValues; //key=value\r\nkey=value\r\nkey=value
        /// <summary>
        /// Bytes held in buffer from offset 0; it is also the write offset for the next receive.
        /// </summary>
        int receivedBytes = 0;
        int sentBytes = 0;
        bool headerParsed = false;
        /// <summary>
        /// Total bytes of the current response in buffer; OnSend keeps sending until sentBytes
        /// reaches it.
        /// </summary>
        int responseLength = 0;
        /// <summary>
        /// Flipped from 0 to 1 by Close with Interlocked.CompareExchange, so when the receive, send
        /// and timeout paths race, the socket is closed only once; Connected resets it to 0.
        /// </summary>
        int closing = 0;
        bool closed = false;
        /// <summary>
        /// Offset just past the CRLFCRLF, which is the header size including the blank line; the
        /// body starts here.
        /// </summary>
        int headerLength = 0;
        int contentLength = 0;
        string method = null;
        string header = null;
        string body = null;
        string requestUrl = null;
        string queryString = null;
        string rawUrl = null;
        /// <summary>
        /// Builds each response as a status line followed by an empty line and no body; only 401
        /// also carries a Basic WWW-Authenticate header.
        /// </summary>
        static HttpClient102() {
            responseTable.Add(200, Encoding.UTF8.GetBytes("HTTP/1.1 200 Ok\r\n\r\n"));
            responseTable.Add(201, Encoding.UTF8.GetBytes("HTTP/1.1 201 Created\r\n\r\n"));
            responseTable.Add(202, Encoding.UTF8.GetBytes("HTTP/1.1 202 Accepted\r\n\r\n"));
            responseTable.Add(204, Encoding.UTF8.GetBytes("HTTP/1.1 204 No Content\r\n\r\n"));
            responseTable.Add(301, Encoding.UTF8.GetBytes("HTTP/1.1 301 Moved Permanently\r\n\r\n"));
            responseTable.Add(302, Encoding.UTF8.GetBytes("HTTP/1.1 302 Redirection\r\n\r\n"));
            responseTable.Add(304, Encoding.UTF8.GetBytes("HTTP/1.1 304 Not Modified\r\n\r\n"));
            responseTable.Add(400, Encoding.UTF8.GetBytes("HTTP/1.1 400 Bad Request\r\n\r\n"));
            responseTable.Add(401, Encoding.UTF8.GetBytes("HTTP/1.1 401 Unauthorized\r\nWWW-Authenticate: Basic realm=\"\\Server102\\\"\r\n\r\n"));
            responseTable.Add(403, Encoding.UTF8.GetBytes("HTTP/1.1 403 Forbidden\r\n\r\n"));
            responseTable.Add(404, Encoding.UTF8.GetBytes("HTTP/1.1 404 Not Found\r\n\r\n"));
            responseTable.Add(500, Encoding.UTF8.GetBytes("HTTP/1.1 500 Internal Server Error\r\n\r\n"));
            responseTable.Add(501, Encoding.UTF8.GetBytes("HTTP/1.1 501 Not Implemented\r\n\r\n"));
            responseTable.Add(502, Encoding.UTF8.GetBytes("HTTP/1.1 502 Bad Gateway\r\n\r\n"));
            responseTable.Add(503, Encoding.UTF8.GetBytes("HTTP/1.1 503 Service Unavailable\r\n\r\n"));
            response200 = responseTable[200];
            response200Length = response200.Length;
        }
        /// <summary>
        /// Default responder: after a 10 ms delay it replies 200 with the request body as text,
        /// from a task continuation rather than inside the receive callback.
        /// </summary>
        private static void EchoResponder(HttpClient102 client) {
            Task.Delay(10).ContinueWith((dummy) => {
                client.Response(client.Body);
            });
        }
        /// <summary>
        /// Replaces the process-wide responder; every client uses it, including requests that reach
        /// OnReceive after the change.
        /// </summary>
        internal static void SetResponder(Action<HttpClient102> aResponder) {
            responder = aResponder;
        }
        /// <summary>
        /// Parsed on first read from queryString and cached until Recycle sets it back to null.
        /// </summary>
        public Dictionary<string, string> GetValues {
            get {
                if(getValues == null) {
                    ParseGetValues();
                }
                return getValues;
            }
        }
        /// <summary>
        /// Parsed on first read from the raw header text and cached until Recycle sets it back to
        /// null.
        /// </summary>
        public Dictionary<string, string> HeaderValues {
            get {
                if(headerValues == null) {
                    ParseHeaderValues();
                }
                return headerValues;
            }
        }
        /// <summary>
        /// Needs a connected socket; Recycle sets the socket field to null.
        /// </summary>
        public string RemoteIPAddress {
            get {
                return ((IPEndPoint)socket.RemoteEndPoint).Address.ToString();
            }
        }
        /// <summary>
        /// Splits the header into lines on CR and LF, then each line at the first ": " into key and
        /// value. A later duplicate key overwrites an earlier one. The request line has no ": ", so
        /// it is stored as a key with an empty value; for example, "Host: x" becomes Host→"x".
        /// </summary>
        private void ParseHeaderValues() {
            headerValues = new Dictionary<string, string>();
            if(string.IsNullOrEmpty(this.header) == false) {
                var entries = header.Split(crlfSeparator, StringSplitOptions.RemoveEmptyEntries);
                foreach(var entry in entries) {
                    var sp = entry.Split(httpHeaderSeparator, 2, StringSplitOptions.RemoveEmptyEntries);
                    string key = sp[0];
                    string value = string.Empty;
                    if(sp.Length > 1) {
                        value = sp[1];
                    }
                    headerValues[key] = value;
                }
            }
        }
        /// <summary>
        /// Applies the same scheme to the query string: split on '&amp;', then each pair at the
        /// first '='. For "a=1&amp;b&amp;a=2" the result is a→"2" and b→"". An entry "=x" becomes
        /// key "x" with an empty value, because RemoveEmptyEntries drops the empty key. Values are
        /// not URL-unescaped.
        /// </summary>
        private void ParseGetValues() {
            getValues = new Dictionary<string, string>();
            if(string.IsNullOrEmpty(queryString) == false) {
                var entries = queryString.Split(ampSeparator, StringSplitOptions.RemoveEmptyEntries);
                foreach(var entry in entries) {
                    var sp = entry.Split(equalSeparator, 2, StringSplitOptions.RemoveEmptyEntries);
                    string key = sp[0];
                    string value = string.Empty;
                    if(sp.Length > 1) {
                        value = sp[1];
                    }
                    getValues[key] = value;
                }
            }
        }
        /// <summary>
        /// The server loop calls this only after the client reports Closed. It adds this
        /// connection's byte counts, times and header flag to Counter102, then resets the counters,
        /// header flag, socket and cached query and header maps. Fields not reset here, such as
        /// method, body, rawUrl and contentLength, are set again by ParseHeader and ParseBody for
        /// the next request.
        /// </summary>
        public void Recycle() {
            if(sentBytes > 0) {
                Counter102.Add(CounterNames.WriteByte, sentBytes);
                Counter102.Increment(CounterNames.Response);
            }
            if(receivedBytes > 0) {
                Counter102.Add(CounterNames.ReadByte, receivedBytes);
                Counter102.Increment(CounterNames.Receive);
            }
            if(receiveTime > 0) {
                Counter102.Accumulate(CounterNames.ReceiveTime, receiveTime);
            }
            if(responseTime > 0) {
                Counter102.Accumulate(CounterNames.ResponseTime, responseTime);
            }
            if(headerParsed) {
                Counter102.Increment(CounterNames.Header);
            }
            receivedBytes = 0;
            receiveTime = 0;
            responseTime = 0;
            sentBytes = 0;
            if(headerLength > 0) {
                // Zeroes only the header region, up to headerLength, and only when a header was
                // found.
                Array.Clear(buffer, 0, headerLength);
                headerLength = 0;
            }
            headerParsed = false;
            socket = null;
            getValues = null;
            headerValues = null;
            queryString = null;
            // Adds the stopwatch reading since Connected, so it covers the whole connection
            // lifetime up to this call.
            Counter102.Accumulate(CounterNames.RecycleTime, watch.ElapsedMilliseconds);
        }
        public int ReceivedBytes {
            get {
                return receivedBytes;
            }
        }
        public int SentBytes {
            get {
                return sentBytes;
            }
        }
        public bool HeaderParsed {
            get {
                return headerParsed;
            }
        }
        public bool Closed {
            get {
                return closed;
            }
        }
        public string Method {
            get {
                return method;
            }
        }
        public string Body {
            get {
                return body;
            }
        }
        public string RequestUrl {
            get {
                return requestUrl;
            }
        }
        public string QueryString {
            get {
                return queryString;
            }
        }
        public string RawUrl {
            get {
                return rawUrl;
            }
        }
        /// <summary>
        /// Allocates the buffer once and wires OnReadWrite to args. closed starts true, so an
        /// unused pooled client reads as closed.
        /// </summary>
        public HttpClient102(int bufferSize) {
            buffer = new byte[bufferSize];
            args.Completed += new EventHandler<SocketAsyncEventArgs>(OnReadWrite);
            args.SetBuffer(buffer, 0, bufferSize);
            closed = true;
        }
        /// <summary>
        /// The single completion handler for args, which receives and sends share; it dispatches on
        /// the operation that just finished.
        /// </summary>
        private void OnReadWrite(object sender, SocketAsyncEventArgs e) {
            if(e.LastOperation == SocketAsyncOperation.Receive) {
                OnReceive(e);
            } else if(e.LastOperation == SocketAsyncOperation.Send) {
                OnSend(e);
            }
        }
        /// <summary>
        /// Binds a newly accepted socket and restarts the stopwatch; it must run before
        /// BeginReceiveHeader. Resetting closing re-arms Close for this connection.
        /// </summary>
        public void Connected(Socket socket) {
            this.socket = socket;
            this.closing = 0;
            this.closed = false;
            watch.Restart();
        }
        /// <summary>
        /// True when no complete request has arrived and more than 15 seconds have passed since
        /// Connected. Once a full request is in, receiveTime is normally nonzero and this stays
        /// false.
        /// </summary>
        public bool ReceiveTimeouted {
            get {
                if(receiveTime == 0 && watch.ElapsedMilliseconds > 15000) {
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Posts a receive after the bytes already held, with room for 8192 minus receivedBytes. A
        /// false return from ReceiveAsync means it finished at once and raises no Completed event,
        /// so the finally block calls OnReceive directly. If ReceiveAsync throws, pending stays
        /// true, so only Close runs.
        /// </summary>
        public void BeginReceiveHeader() {
            bool pending = true;
            args.SetBuffer(receivedBytes, 8192 - receivedBytes);
            try {
                pending = socket.ReceiveAsync(args);
            } catch(Exception) {
                this.Close();
            } finally {
                if(pending == false) {
                    OnReceive(args); //이미 수신된 것이 있으면 바로 호출한다.
                }
            }
        }
        /// <summary>
        /// Asks for exactly the bytes still missing for header plus body. For example, headerLength
        /// 120, contentLength 500 and receivedBytes 300 give offset 300 and count 320, so a read
        /// stops at the end of the body.
        /// </summary>
        private void BeginReceiveBody() {
            bool pending = true;
            args.SetBuffer(receivedBytes, headerLength + contentLength - receivedBytes);
            try {
                pending = socket.ReceiveAsync(args);
            } catch(Exception) {
                this.Close();
            } finally {
                if(pending == false) {
                    OnReceive(args); //이미 수신된 것이 있으면 바로 호출한다.
                }
            }
        }
        /// <summary>
        /// Entry point for every completed receive. A zero-byte read (the peer closed) or any
        /// socket error closes the connection. Otherwise it adds the count and waits for the header
        /// terminator. It parses the header once, since headerParsed skips parsing on later body
        /// reads, then waits for headerLength+contentLength bytes before decoding the body and
        /// calling the responder.
        /// </summary>
        private void OnReceive(SocketAsyncEventArgs e) {
            if(e.BytesTransferred == 0 || e.SocketError != SocketError.Success) {
                Close();
                return;
            }
            receivedBytes += e.BytesTransferred;
            if(headerParsed == false) {
                if(HeaderReceived() == false) {
                    BeginReceiveHeader();
                    return;
                }
                if(ParseHeader() == false) {
                    Close();
                    return;
                }
            }
            if(receivedBytes < headerLength + contentLength) {
                BeginReceiveBody();
                return;
            }
            // Marks when the request became complete; a nonzero value here keeps ReceiveTimeouted
            // false.
            receiveTime = watch.ElapsedMilliseconds;
            if(ParseBody() == false) {
                Close();
                return;
            }
            try {
                // The responder owns the reply from here and must call one of the Response
                // methods. An exception is counted and logged, and the connection is closed.
                responder(this);
            } catch(Exception e2) {
                Counter102.Increment(CounterNames.Exception);
                Logger102.WriteLine("{0} in {1}", e2, rawUrl);
                Close();
            }
        }
        /// <summary>
        /// Scans buffer[offset, offset+count) for pattern, trying each start position from which
        /// the whole pattern still fits, and returns the absolute index of the first match or -1.
        /// With count 10 and a 4-byte pattern, starts offset through offset+6 are tried; a count
        /// shorter than the pattern returns -1 at once.
        /// </summary>
        private int IndexOfBytePattern(byte[] buffer, int offset, int count, byte[] pattern) {
            int length = count - pattern.Length + 1;
            for(int i = offset; i < offset + length; i++) {
                if(buffer[i] == pattern[0]) {
                    bool find = true;
                    for(int j = 1; j < pattern.Length; j++) {
                        if(buffer[i + j] != pattern[j]) {
                            find = false;
                            break;
                        }
                    }
                    if(find) {
                        return i;
                    }
                }
            }
            return -1;
        }
        /// <summary>
        /// Searches everything received so far, from offset 0 on every call, and sets headerLength
        /// just past the terminator: a CRLFCRLF found at index 76 gives headerLength 80.
        /// </summary>
        private bool HeaderReceived() {
            headerLength = IndexOfBytePattern(buffer, 0, receivedBytes, crlf2bytes);
            if(headerLength == -1) {
                return false;
            }
            headerLength += 4;
            return true;
        }
        /// <summary>
        /// Decodes the header as ASCII and reads the first line. method is the text before the
        /// first space, and rawUrl runs from the first '/' to the next space. For "GET /a%20b?x=1
        /// HTTP/1.1" this gives method GET, rawUrl "/a%20b?x=1", requestUrl "/a b" and queryString
        /// "x=1". Any malformed step or exception returns false, and the caller then closes.
        /// </summary>
        private bool ParseHeader() {
            int index;
            try {
                header = ASCII.GetString(buffer, 0, headerLength);
                index = header.IndexOf('\r');
                if(index == -1) {
                    return false;
                }
                var requestline = header.Substring(0, index);
                index = requestline.IndexOf(' ');
                if(index == -1) {
                    return false;
                }
                method = requestline.Substring(0, index);
                index = requestline.IndexOf('/');
                if(index == -1) {
                    return false;
                }
                var index2 = requestline.IndexOf(' ', index);
                if(index2 == -1) {
                    return false;
                }
                rawUrl = requestline.Substring(index, index2 - index);
                var index3 = rawUrl.IndexOf('?');
                if(index3 != -1) {
                    requestUrl = Uri.UnescapeDataString(rawUrl.Substring(0, index3));
                    queryString = rawUrl.Substring(index3 + 1);
                } else {
                    requestUrl = Uri.UnescapeDataString(rawUrl);
                }
                // A case-sensitive substring search anywhere in the header; with no match, the
                // body length is 0.
                index = header.IndexOf("Content-Length: ");
                if(index == -1) {
                    contentLength = 0;
                    headerParsed = true;
                    return true;
                }
                // Skips the 16 characters of "Content-Length: " to reach the digits, which end at
                // the next CR.
                index += 16;
                index2 = header.IndexOf('\r', index);
                if(index2 == -1) {
                    return false;
                }
                var length = header.Substring(index, index2 - index);
                bool parsed = Int32.TryParse(length, out contentLength);
                // A Content-Length that is negative or unparsable rejects the request; zero, like a
                // missing header, is an empty body.
                if(parsed == false || contentLength < 0) {
                    return false;
                }
                // The whole request must fit in the one buffer. With the default 32 KB buffer and
                // an 80-byte header, any Content-Length above 32688 is rejected.
                if(headerLength + contentLength > buffer.Length) {
                    return false;
                }
                headerParsed = true;
                return true;
            } catch(Exception) {
                return false;
            }
        }
        /// <summary>
        /// Decodes the bytes after the header as UTF-8; when contentLength is 0, body is an empty
        /// string.
        /// </summary>
        private bool ParseBody() {
            try {
                body = UTF8.GetString(buffer, headerLength, contentLength);
                return true;
            } catch(Exception) {
                return false;
            }
        }
        /// <summary>
        /// Only the first caller closes the socket; later calls are no-ops until Connected resets
        /// closing. The server loop polls the closed flag before recycling.
        /// </summary>
        public void Close() {
            if(Interlocked.CompareExchange(ref closing, 1, 0) == 0) {
                socket.Close();
                closed = true;
            }
        }
        public bool Response(int responseCode) {
            var bytes = responseTable[responseCode];
            return this.ResponseRawBytes(bytes);
        }
        /// <summary>
        /// Copies the bytes over the start of buffer, which still holds the request, and starts
        /// sending them. responseTime is recorded in finally, whether or not the send started. A
        /// send that finishes at once goes straight to OnSend. Returns false if the copy or send
        /// throws, as BlockCopy does when bytes is longer than buffer.
        /// </summary>
        public bool ResponseRawBytes(byte[] bytes) {
            bool pending = true;
            try {
                responseLength = bytes.Length;
                Buffer.BlockCopy(bytes, 0, buffer, 0, responseLength);
                args.SetBuffer(0, responseLength);
                pending = socket.SendAsync(args);
                return true;
            } catch(Exception) {
                return false;
            } finally {
                responseTime = watch.ElapsedMilliseconds;
                if(pending == false) {
                    OnSend(args); //0바이트 일때도 호출해준다.
                }
            }
        }
        /// <summary>
        /// Builds a 200 response in place: the 19-byte cached status line, then the text encoded as
        /// UTF-8 straight into the buffer after it. For "hi", responseLength is 21. No
        /// Content-Length is written, so the body ends when the socket closes after sending.
        /// </summary>
        public bool Response(string text) {
            bool pending = true;
            try {
                Buffer.BlockCopy(response200, 0, buffer, 0, response200Length);
                responseLength = response200Length + Encoding.UTF8.GetBytes(text, 0, text.Length, buffer, response200Length);
                args.SetBuffer(0, responseLength);
                pending = socket.SendAsync(args);
                return true;
            } catch(Exception) {
                return false;
            } finally {
                responseTime = watch.ElapsedMilliseconds;
                if(pending == false) {
                    OnSend(args); //0바이트 일때도 호출해준다.
                }
            }
        }
        /// <summary>
        /// Puts a header carrying Content-Length and Accept-Ranges ahead of the payload. It returns
        /// false without sending when header plus payload exceed the buffer; responseTime is still
        /// recorded.
        /// </summary>
        public bool ResponseBinary(byte[] binary) {
            bool pending = true;
            try {
                string responseHeader = string.Format("HTTP/1.1 200 Ok\r\nContent-Length: {0}\r\nAccept-Ranges: bytes\r\n\r\n", binary.Length);
                byte[] headerBytes = Encoding.UTF8.GetBytes(responseHeader);
                responseLength = headerBytes.Length + binary.Length;
                if(responseLength > buffer.Length) {
                    return false;
                }
                Buffer.BlockCopy(headerBytes, 0, buffer, 0, headerBytes.Length);
                Buffer.BlockCopy(binary, 0, buffer, headerBytes.Length, binary.Length);
                args.SetBuffer(0, responseLength);
                pending = socket.SendAsync(args);
                return true;
            } catch(Exception) {
                return false;
            } finally {
                responseTime = watch.ElapsedMilliseconds;
                if(pending == false) {
                    OnSend(args); //0바이트 일때도 호출해준다.
                }
            }
        }
        /// <summary>
        /// Handles a completed send, including the direct calls after sends that finish at once. It
        /// adds the bytes written and, while short of responseLength, sends the rest from offset
        /// sentBytes: a 1000-byte response that sent 600 resumes at 600 with 400 left. Once
        /// everything is sent it closes, so each connection serves one request.
        /// </summary>
        private void OnSend(SocketAsyncEventArgs e) {
            if(e.BytesTransferred == 0 || e.SocketError != SocketError.Success) {
                Close();
                return;
            }
            sentBytes += e.BytesTransferred;
            if(sentBytes < responseLength) { //다 보내지 못했으면 보내게 한다.
                e.SetBuffer(sentBytes, responseLength - sentBytes);
                bool pending = true;
                try {
                    pending = socket.SendAsync(e);
                } catch(Exception) {
                    Close();
                } finally { //성공했으면 루프를 계속 돈다.
                    if(pending == false) {
                        OnSend(e);
                    }
                }
            } else {
                Close();
            }
        }
        /// <summary>
        /// Disposes the socket to abort a stalled connection. A pending receive then completes with
        /// an error, OnReceive calls Close, and closed becomes true, which is the flag KillSleepers
        /// waits for.
        /// </summary>
        internal void Timeout() {
            socket.Dispose();
        }
    }
    /// <summary>
    /// Owns the listening socket and three client queues. clientPool holds idle clients,
    /// connectedClientQueue holds those serving a connection, and timeoutedClientQueue holds those
    /// whose socket was disposed but are not yet closed. Start fills the pool, listens, posts
    /// accepts and starts the maintenance loop.
    /// </summary>
    public class HttpServer102 {
        ConcurrentQueue<HttpClient102> clientPool = new ConcurrentQueue<HttpClient102>();
        ConcurrentQueue<HttpClient102> connectedClientQueue = new ConcurrentQueue<HttpClient102>();
        ConcurrentQueue<HttpClient102> timeoutedClientQueue = new ConcurrentQueue<HttpClient102>();
        /// <summary>
        /// When true, a connection that arrives while the pool is empty is refused unless it
        /// matches superAddressList. When false, a new client is allocated instead, beyond the pool
        /// size.
        /// </summary>
        bool limitConcurrentClient = true;
        /// <summary>
        /// Buffer size for every client, and so the largest request or response a client can hold;
        /// set it before Start, because Init uses it.
        /// </summary>
        int clientBufferSize = 32 * 1024;
        int clientPoolSize = 1000;
        /// <summary>
        /// Prefixes compared with StartsWith against the remote endpoint text; a match is exempt
        /// from the concurrent-client limit.
        /// </summary>
        List<string> superAddressList = new List<string>();
        Socket listenSocket;
        bool started = false;
        DateTime startedTime;
        public bool LimitConcurrentClient {
            get {
                return limitConcurrentClient;
            }
            set {
                limitConcurrentClient = value;
            }
        }
        public int ClientBufferSize {
            get {
                return clientBufferSize;
            }
            set {
                clientBufferSize = value;
            }
        }
        public int ClientPoolSize {
            get {
                return clientPoolSize;
            }
            set {
                clientPoolSize = value;
            }
        }
        public bool Started {
            get {
                return started;
            }
        }
        public DateTime StartedTime {
            get {
                return startedTime;
            }
        }
        /// <summary>
        /// Wall-clock minutes since Start, or 0 when not started.
        /// </summary>
        public double ElapsedMinutes {
            get {
                if(!this.Started) {
                    return 0;
                }
                return (DateTime.Now - this.StartedTime).TotalMinutes;
            }
        }
        public double ElapsedHours {
            get {
                if(!this.Started) {
                    return 0;
                }
                return (DateTime.Now - this.StartedTime).TotalHours;
            }
        }
        public void SetResponder(Action<HttpClient102> responder) {
            HttpClient102.SetResponder(responder);
        }
        /// <summary>
        /// Creates clientPoolSize clients up front and fills the prefix list.
        /// </summary>
        private void Init() {
            for(int i = 0; i < clientPoolSize; i++) {
                clientPool.Enqueue(new HttpClient102(clientBufferSize));
            }
            // Entries are plain string prefixes, not address ranges; each is compared against the
            // endpoint text as is.
            superAddressList.Add("192");
            superAddressList.Add("127.0.0.1");
            superAddressList.Add("203.0.113.46");
            superAddressList.Add("203.0.113.47");
            superAddressList.Add("203.0.113.48");
            superAddressList.Add("203.0.113.49");
            superAddressList.Add("203.0.113.50");
            superAddressList.Add("203.0.113.51");
            superAddressList.Add("203.0.113.52");
        }
        /// <summary>
        /// Binds IPv4 on all interfaces with address reuse enabled and a backlog of 128 pending
        /// connections.
        /// </summary>
        private void Listen(int port) {
            listenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listenSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
            listenSocket.Bind(new IPEndPoint(IPAddress.Any, port));
            listenSocket.Listen(128);
        }
        /// <summary>
        /// Runs every 50 ms while started: reclaims closed and stalled clients, publishes queue
        /// sizes as counters and flushes the log. Exceptions are counted and logged, and the loop
        /// continues. It exits once Stop clears started, then logs the stop.
        /// </summary>
        private async void ServerThread() {
            while(started) {
                try {
                    await Task.Delay(50);
                    Counter102.Increment(CounterNames.HelperLoop);
                    KillZombies();
                    KillSleepers();
                    Counter102.Set(CounterNames.ClientPool, clientPool.Count);
                    Counter102.Set(CounterNames.ConnectedClient, connectedClientQueue.Count);
                    Counter102.Set(CounterNames.TimeoutedClient, timeoutedClientQueue.Count);
                    await Logger102.FlushAsync();
                } catch(Exception e) {
                    Counter102.Increment(CounterNames.Exception);
                    Logger102.WriteException(e);
                }
            }
            try {
                Logger102.WriteLine("Server Stopped at {0}", DateTime.Now);
                await Logger102.FlushAsync();
            } catch(Exception) {
            }
        }
        /// <summary>
        /// Walks at most the count taken at entry and recycles closed clients into the pool. The
        /// first client still open is put back at the tail and the pass ends, so each pass inspects
        /// at most one open client.
        /// </summary>
        private void KillSleepers() {
            int max = timeoutedClientQueue.Count;
            if(max == 0) {
                return;
            }
            HttpClient102 item = null;
            for(int i = 0; i < max; i++) {
                if(timeoutedClientQueue.TryDequeue(out item) == false) {
                    return;
                }
                if(item.Closed) {
                    item.Recycle();
                    clientPool.Enqueue(item);
                } else {
                    timeoutedClientQueue.Enqueue(item);
                    return;
                }
            }
        }
        /// <summary>
        /// Scans connected clients from the head. Closed ones are recycled to the pool. Ones with
        /// no full request after 15 s get their socket disposed and move to timeoutedClientQueue.
        /// The scan stops at the first client that is open and within time, re-queuing it at the
        /// tail, so clients behind it wait for a later pass.
        /// </summary>
        private void KillZombies() {
            int max = connectedClientQueue.Count;
            if(max == 0) {
                return;
            }
            HttpClient102 item = null;
            for(int i = 0; i < max; i++) {
                if(connectedClientQueue.TryDequeue(out item) == false) {
                    return;
                }
                if(item.Closed) {
                    item.Recycle();
                    clientPool.Enqueue(item);
                } else if(item.ReceiveTimeouted) {
                    Counter102.Increment(CounterNames.Timeout);
                    item.Timeout();
                    timeoutedClientQueue.Enqueue(item);
                } else {
                    connectedClientQueue.Enqueue(item);
                    return;
                }
            }
        }
        /// <summary>
        /// Sets started first, because PostAccept returns at once while it is false. Posts two
        /// accepts per processor so several connections can be accepted at the same time. On any
        /// exception it logs, clears started and returns false.
        /// </summary>
        public bool Start(int port) {
            try {
                started = true;
                startedTime = DateTime.Now;
                Init();
                Listen(port);
                for(int i = 0; i < Environment.ProcessorCount * 2; i++) {
                    PostAccept(null);
                }
                Task.Factory.StartNew(ServerThread, TaskCreationOptions.LongRunning);
                Logger102.WriteLine("Server Started with PortNumber:{0} ProcessCount:{1} When {2}", port, Environment.ProcessorCount, startedTime);
                return true;
            } catch(Exception e) {
                Logger102.WriteLine(e.ToString());
                started = false;
                return false;
            }
        }
        /// <summary>
        /// Closes the listener with a 60-second close timeout and clears started, so the
        /// maintenance loop exits and PostAccept stops re-arming.
        /// </summary>
        public void Stop() {
            Logger102.WriteLine("Server Stop triggered at {0}", DateTime.Now);
            listenSocket.Close(60);
            started = false;
        }
        /// <summary>
        /// Arms one accept. Passing null creates new args wired to OnAccepted; reused args get
        /// AcceptSocket cleared so a fresh socket is created for the next connection. A synchronous
        /// completion calls OnAccepted directly, which calls PostAccept again with the same args.
        /// </summary>
        private void PostAccept(SocketAsyncEventArgs acceptEventArg) {
            if(!started) {
                return;
            }
            if(acceptEventArg == null) {
                acceptEventArg = new SocketAsyncEventArgs();
                acceptEventArg.Completed += new EventHandler<SocketAsyncEventArgs>(OnAccepted);
            } else {
                acceptEventArg.AcceptSocket = null;
            }
            bool pending = true;
            try {
                pending = listenSocket.AcceptAsync(acceptEventArg);
            } catch(Exception e) {
                Logger102.WriteLine(e.ToString());
            } finally {
                if(pending == false) {
                    OnAccepted(null, acceptEventArg);
                }
            }
        }
        /// <summary>
        /// Compares the endpoint's text (address, a colon, then port) against each prefix and
        /// returns true on the first match.
        /// </summary>
        private bool IsSuperSocket(Socket socket) {
            string ip = socket.RemoteEndPoint.ToString();
            foreach(string super in superAddressList) {
                if(ip.StartsWith(super)) {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Handles each accept and always re-arms with the same args. A failed accept is closed and
        /// skipped. Otherwise the connection takes a pooled client. If the pool is empty, it is
        /// either refused and counted as Kick, or given a newly allocated client, depending on
        /// LimitConcurrentClient and IsSuperSocket. The client is queued for the maintenance loop
        /// before its first receive is posted.
        /// </summary>
        private void OnAccepted(object sender, SocketAsyncEventArgs e) {
            Counter102.Increment(CounterNames.Connection);
            Socket acceptSocket = e.AcceptSocket;
            if(e.SocketError != SocketError.Success) {
                acceptSocket.Close();
                PostAccept(e);
                return;
            }
            HttpClient102 client = null;
            if(clientPool.TryDequeue(out client) == false) {
                if(limitConcurrentClient && IsSuperSocket(acceptSocket) == false) {
                    Counter102.Increment(CounterNames.Kick);
                    acceptSocket.Close();
                    PostAccept(e);
                    return;
                }
                client = new HttpClient102(clientBufferSize);
            }
            client.Connected(acceptSocket);
            connectedClientQueue.Enqueue(client);
            client.BeginReceiveHeader();
            PostAccept(e);
        }
    }
}
