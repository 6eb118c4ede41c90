using System.Text;
using System.Security.Cryptography;

namespace Pelrifen.WebSocket;

/// <summary>
/// Handshake helpers for both ends of a connection. Invalid input writes a 400 and returns false
/// rather than throwing; only null arguments throw.
/// </summary>
internal static class WebSocketHandshake
{
    /// <summary>
    /// Returns true only after the 101 response has been written and flushed. requestUri can be
    /// non-null even when false is returned, so check the result first.
    /// </summary>
    public static bool PerformServerHandshake(Stream? stream, out string? requestUri)
    {
        // If stream is null we can't really talk to our almost-a-client, so throw an ArgumentNullException
        if (stream == null)
            throw new ArgumentNullException(nameof(stream));

        // An out parameter must be assigned before any return, and several early returns follow.
        requestUri = null;

        // Try to read the whole HTTP request string (including headers) from the almost-a-client
        var request = ReadHandshake(stream);

        // If ReadHandshake returns null, it means the HTTP request was too long or weird we won't handle it,
        //  so return BadRequest (400) to the almost-client.
        if (request == null)
            return BadRequest(stream);

        // Decode it and check that it's some valid UTF-8 at least. It doesn't have
        //  to be a WebSocket request yet, as we haven't checked the headers.
        var headers = DecodeClientHandshake(request, out requestUri);

        // If DecodeHandshake returns null, then the request is some kind of malformed,
        //  so return BadRequest (400) to the almost-client.
        if (headers == null)
            return BadRequest(stream);

        // We need at least these headers to proceed with the handshake to ensure
        // we're talking to another WebSocket endpoint!
        if (!headers.ContainsKey("host") || !headers.ContainsKey("sec-websocket-key") ||
            !headers.ContainsKey("upgrade") || !headers["upgrade"].ToLowerInvariant().Contains("websocket") ||
            !headers.ContainsKey("connection") || !headers["connection"].ToLowerInvariant().Contains("upgrade") ||
             !headers.ContainsKey("sec-websocket-version") || headers["sec-websocket-version"] != "13")
        {
            // If any of the required headers are missing respond with a BadRequest (400).
            return BadRequest(stream);
        }

        // Decode the "Sec-WebSocket-Key", which should be a (random) base64-string that decodes to 16 bytes.
        var key = headers["sec-websocket-key"]; // SHOULD be a 16 byte value that is Base64 Encoded.
        // This only validates the key. The accept hash is built from the base64 text itself, not
        // from the decoded bytes.
        try
        {
            // Decode it.
            var temp = Convert.FromBase64String(key);

            // Check the value is really 16 bytes
            if (temp.Length != 16)
            {
                // Not a valid request!  Return BadRequest(400).
                return BadRequest(stream);
            }
        }
        catch
        {
            // Invalid Base-64 value, not a valid WebSocket request, return BadRequest(400).
            return BadRequest(stream);
        }

        // Compute the WebSocket "accept" key for the response by concatenating the
        // random base64 string with a magic string, SHA1-hashing that, and Base64 encoding it.
        var acceptKey = ComputeAcceptKey(key);

        // Format the response in the usual sloppy HTTP style, relying on things like
        //  exact capitalization and CRLF-CRLF levity to get the message across, sigh..
        var response =
            "HTTP/1.1 101 Switching Protocols\r\n" +
            "Upgrade: websocket\r\n" +
            "Connection: Upgrade\r\n" +
            // Put the final hashed accept key in the response..
            "Sec-WebSocket-Accept: " + acceptKey + "\r\n" +
            "\r\n";

        // Stringify the response..
        var res = Encoding.ASCII.GetBytes(response);

        // A write failure returns false without trying a 400, because the same stream just failed.
        try
        {
            // Write it to the almost-a-client!
            stream.Write(res, 0, res.Length);
            stream.Flush();
        }
        catch
        {
            // You, know, no worries.  The remote almost-a-client is free-rolling
            // and his stream could not be written to..  It happens...
            // Return false to indicate the WebSocket connection could not be made
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns true only if the server answers 101 with an accept value matching the key generated
    /// here. Any mismatch writes a 400 back and returns false.
    /// </summary>
    public static bool PerformClientHandshake(Stream stream, string requestUri, string host)
    {
        // If the request URI is null we can't perform the handshake so bad params..
        if (requestUri == null)
            throw new ArgumentNullException(nameof(requestUri));

        // Same goes for the HTTP host we need also, to perform the handshake..
        if (host == null)
            throw new ArgumentNullException(nameof(host));

        // A fresh key is made for each handshake. Base64 of 16 bytes is always 24 characters
        // ending in "==".
        string key;
        using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
        {
            byte[] keyBytes = new byte[16];
            rng.GetBytes(keyBytes);
            key = Convert.ToBase64String(keyBytes);
        }
        // for the moment we are trying supporing only version 13, the last version, ignoring previous version we may implement in the future

        // Format the request in the usual sloppy HTTP style, relying on things like
        //  exact capitalization and CRLF-CRLF levity to get the message across, sigh..
        var request =
            $"GET {requestUri} HTTP/1.1\r\n" +
            $"Host: {host}\r\n" +
            "Upgrade: websocket\r\n" +
            "Connection: Upgrade\r\n" +
            $"Sec-WebSocket-Key: {key}\r\n" +
            $"Sec-WebSocket-Version: 13\r\n" +
            "\r\n";

        // Stringify the request..
        var req = Encoding.UTF8.GetBytes(request);

        // If the request cannot be sent, there is no response to read, so return false straight
        // away.
        try
        {
            // Write it to the almost-a-server!
            stream.Write(req, 0, req.Length);
            stream.Flush();
        }
        catch
        {
            // The remote almoust-a-server is free-rolling and his stream could not be
            // written to because it is the Official Opinion of the Op Manual that,
            // you know, well, things like that...  It happens...
            // Return false to indicate the WebSocket connection could not be made
            return false;
        }

        // Read the whole HTTP response string (including headers) from the almost server
        var response = ReadHandshake(stream);

        // Decode it and check that it's some valid UTF-8 at least. It doesn't have
        //  to be a WebSocket response yet, as we haven't checked the headers.
        var headers = DecodeServerHandshake(response);

        // headers with keys in lowercase for easier code reading

        // If DecodeHandshake returns null, then the response is some kind of malformed,
        //  so return BadRequest (400) to the almost-server.
        if (headers == null)
            return BadRequest(stream);

        // Check that the response is compliant with the RFC 6455 Request for Comments
        var webSocketAccept = ComputeAcceptKey(key);
        // Status 101 check (Switching Protocols) is already done in DecodeServerHandshake
        if (!headers.ContainsKey("upgrade") || headers["upgrade"].ToLowerInvariant() != "websocket" ||
            !headers.ContainsKey("connection") || headers["connection"].ToLowerInvariant() != "upgrade" ||
            !headers.ContainsKey("sec-websocket-accept") || headers["sec-websocket-accept"] != webSocketAccept)
        {
            // If any of the required headers are missing respond with a Bed Request (400)
            return BadRequest(stream);
        }
        // Headers other than these three are ignored on the client side.
        return true;
    }

    /// <summary>
    /// Reads until CRLFCRLF appears within 1024 bytes. Returns null if the buffer fills, the stream
    /// ends or throws, or decoding throws. The string runs to the end of the bytes read, not to the
    /// terminator.
    /// </summary>
    private static string? ReadHandshake(Stream stream)
    {
        // First read the data, until we end up with a string with CRLFCRLF in the end
        // We do this because we want to read the client handshake as fast
        // as possible as the client wont sent any data other than the
        // handshake until we send back a response

        // Buffer for reading data
        byte[] bytes = new byte[1024];
        var i = 0;

        int length;
        string? handshake;
        while (true)
        {
            // Keeps the count from before this read, so the scan can resume 3 bytes back and still
            // find a terminator split across reads. For example, "\r\n\r" ending at i=10 and then
            // "\n" gives i=11, start=7, end=8, and j=7 checks bytes 7 to 10.
            length = i;
            // Checked at the top, so a read that exactly fills 1024 bytes is still scanned once
            // before being rejected.
            if (i >= bytes.Length)
            {
                // Too long handshake request from client, should not happen
                return null;
            }

            try
            {
                // Reads one byte at a time so nothing past the terminator is consumed.
                var read = stream.Read(bytes, i, 1);
                // Zero bytes read means the peer closed the stream.
                if (read == 0)
                {
                    // The remote end closed the connection before the handshake was complete
                    handshake = null;
                    break;
                }
                i += read;
            }
            catch
            {
                handshake = null;
                break;

            }

            // Check for the \r\n\r\n
            var start = Math.Max(0, length - 3);
            // With end = i - 3, bytes[j + 3] always falls inside the data read so far.
            var end = Math.Max(0, i - 3);

            for (var j = start; j < end; j++)
            {
                // 13 and 10 are CR and LF.
                if (bytes[j] == 13 && bytes[j + 1] == 10 && bytes[j + 2] == 13 && bytes[j + 3] == 10)
                {
                    // End of handshake found
                    try
                    {
                        handshake = Encoding.UTF8.GetString(bytes, 0, i);
                    }
                    catch
                    {
                        handshake = null;
                    }
                    return handshake;
                }
            }
        }
        return handshake;
    }

    /// <summary>
    /// Appends the fixed GUID, hashes with SHA-1 and base64-encodes. The 20-byte hash always gives
    /// 28 characters ending in one "=".
    /// </summary>
    private static string ComputeAcceptKey(string key)
    {
        // As specified in the WebSocket RFC 6455..

        // Concatenate the provided (base64-encoded) key with a magic GUID value..
        key += "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        // Then SHA1-hash that, and base64-encode.
        return Convert.ToBase64String(new SHA1Managed().ComputeHash(Encoding.ASCII.GetBytes(key)));
    }

    /// <summary>
    /// Always returns false, so callers can write "return BadRequest(stream)". Write errors are
    /// swallowed because the connection is being dropped anyway.
    /// </summary>
    private static bool BadRequest(Stream stream)
    {
        // Format the response "HTTP/1.1 400 Bad Request" can be used for
        // any malformed handshake..
        var response = Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\n\r\n");

        try
        {
            // Write the response..
            stream.Write(response, 0, response.Length);
            stream.Flush();
        }
        catch
        {
            // Meh..
        }

        // Return false to indicate the WebSocket connection could not be made..
        return false;
    }

    /// <summary>
    /// The request line must be exactly three space-separated parts, "GET &lt;uri&gt; HTTP/x.y",
    /// with version 1.1 or higher. "HTTP/1.0" is rejected; "HTTP/2.0" passes.
    /// </summary>
    private static Dictionary<string, string>? DecodeClientHandshake(string? str, out string? requestUri)
    {
        requestUri = null;
        var headers = DecodeHandshake(str);
        if (headers == null)
            return null;

        // The request line is removed, so only real header names remain for the caller's checks.
        var requestInfo = headers[string.Empty].Split(' ');
        headers.Remove(string.Empty);

        // The HTTP version must be at least 1.1.

        if (requestInfo.Length != 3 || requestInfo[0] != "GET" || requestInfo[2].Length < 8 || !requestInfo[2].StartsWith("HTTP/"))
        {
            return null;
        }
        // Assigned before the version check, so it stays set even when null is returned.
        requestUri = requestInfo[1];
        // [5..] drops "HTTP/", turning "HTTP/1.1" into "1" and "1". The length check of 8
        // guarantees at least "x.y" follows.
        var versionInfo = requestInfo[2][5..].Split('.');
        if (versionInfo.Length != 2 || !int.TryParse(versionInfo[0], out int major) ||
            major < 1 || !int.TryParse(versionInfo[1], out int minor) || (major == 1 && minor < 1))
        {
            return null;
        }

        return headers;
    }

    /// <summary>
    /// The status line needs at least two parts, because the reason phrase may contain spaces or be
    /// absent. The status must be exactly "101".
    /// </summary>
    private static Dictionary<string, string>? DecodeServerHandshake(string? handshake)
    {
        var headers = DecodeHandshake(handshake);
        if (headers == null)
            return null;

        var requestInfo = headers[string.Empty].Split(' ');
        headers.Remove(string.Empty);

        // The HTTP version must be at least 1.1.

        if (requestInfo.Length < 2 || requestInfo[0].Length < 8 || !requestInfo[0].StartsWith("HTTP/") ||
            requestInfo[1] != "101") // status code should be 101 for WebSocket handshake
        {
            return null;
        }

        // Same version rule as the request side: 1.1 or higher.
        var versionInfo = requestInfo[0][5..].Split('.');
        if (versionInfo.Length != 2 || !int.TryParse(versionInfo[0], out int major) ||
            major < 1 || !int.TryParse(versionInfo[1], out int minor) || (major == 1 && minor < 1))
        {

            return null;
        }

        return headers;
    }

    /// <summary>
    /// The first line is stored under the empty key. Header names are trimmed and lowercased, so
    /// lookups must use lowercase names.
    /// </summary>
    private static Dictionary<string, string>? DecodeHandshake(string? str)
    {
        // If null was specified, return null, as in, no handshake..
        if (str == null)
            return null;

        var headers = new Dictionary<string, string>();

        // Find the initial request string, excluding the rest of the headers
        var split = str.IndexOf("\r\n");
        // Fails if there is no CRLF, or if the only line break is at the very end, meaning there
        // are no headers.
        if (split < 0 || split == str.Length - 2)
            return null;

        headers.Add(string.Empty, str[..split]); // empty string key, everything after that is header:content

        // Skip handshake first line and split the rest on CRLFs
        var strHeaders = str[(split + 2)..].Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

        // Empty entries are already gone, so the closing blank line never reaches the colon check.
        // A header with an empty value is rejected.
        foreach (var header in strHeaders)
        {
            // Find the delimiter
            var del = header.IndexOf(':');

            // Make sure the delimiter was found and isn't the last character
            // of the line
            if (del < 0 || del == header.Length - 1)
                return null; // bad handshake

            // Add it to the headers dictionary, name as key and value as value
            var name = header[..del].Trim().ToLowerInvariant();

            // Make sure the header wasn't empty
            if (name.Length == 0)
                return null;

            // A header name that repeats after lowercasing makes the handshake invalid. Rejecting
            // empty names keeps headers from colliding with the request-line key.
            if (!headers.TryAdd(name, header[(del + 1)..].Trim()))
                return null;
        }

        return headers;
    }
}
