// Stand-in for the management server, for local runs and tests: the BITS upload endpoint
// (BITS_POST Agent/Uploads/{name}), keeping each completed upload as a file in uploads/.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Zendedex.Stubs.ManagementServer
{
    /// <summary>
    /// Upload sessions live in memory; fragments are appended, in order, to a temporary file;
    /// close-session moves the file to uploads/&lt;name&gt; (the name without the client's leading
    /// "[n.]{guid}." so an event arrives as &lt;eventId&gt;.evt.xml); cancel-session drops it.
    /// Every answer is HTTP 200 with BITS-Packet-Type Ack unless it says otherwise.
    /// </summary>
    public static class BitsUploads
    {
        public const string Protocol = "{7df0354d-249b-430f-820d-3d2a9bef4931}";

        private static readonly Regex ClientPrefix = new Regex(@"^(\d+\.)?[0-9a-fA-F]{8}(-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}\.");
        private static readonly Regex Range = new Regex(@"^bytes (\d+)-(\d+)/(\d+)$");

        private sealed class Session
        {
            public string Name;
            public string TempPath;
            public long Received;
            public long? Total;
        }

        /// <summary>Serves BITS_POST on <paramref name="pattern"/> (a route with a {name} segment).</summary>
        public static void Map(WebApplication app, string pattern, ManagementData data)
        {
            var sessions = new ConcurrentDictionary<Guid, Session>();
            app.MapMethods(pattern, new[] { "BITS_POST" }, context => Handle(context, data, sessions));
            // Sessions never closed or cancelled leave nothing behind.
            app.Lifetime.ApplicationStopped.Register(() =>
            {
                foreach (Session session in sessions.Values)
                    File.Delete(session.TempPath);
            });
        }

        private static async Task Handle(HttpContext context, ManagementData data, ConcurrentDictionary<Guid, Session> sessions)
        {
            HttpRequest request = context.Request;
            HttpResponse response = context.Response;
            string name = Path.GetFileName((string)context.GetRouteValue("name") ?? string.Empty);
            string packetType = request.Headers["BITS-Packet-Type"].ToString().ToLowerInvariant();
            response.Headers["BITS-Packet-Type"] = "Ack";

            if (packetType == "create-session")
            {
                string protocols = request.Headers["BITS-Supported-Protocols"].ToString();
                if (name.Length == 0 || name == "." || name == ".." ||
                    protocols.IndexOf(Protocol.Trim('{', '}'), StringComparison.OrdinalIgnoreCase) < 0)
                {
                    await Fail(response, 400, "create-session", name, "no supported protocol or no file name");
                    return;
                }
                var id = Guid.NewGuid();
                sessions[id] = new Session { Name = name, TempPath = Path.Combine(Path.GetTempPath(), "bits-upload-" + id.ToString("N")) };
                File.WriteAllBytes(sessions[id].TempPath, Array.Empty<byte>());
                response.Headers["BITS-Protocol"] = Protocol;
                response.Headers["BITS-Session-Id"] = id.ToString("B");
                response.Headers["Accept-Encoding"] = "identity";
                ManagementData.Log("BITS create-session {0}: {1}", id, name);
                return;
            }

            // A Ping packet carries no session id, so this stub refuses it here with 400, while
            // the BITS upload protocol answers Ping with a plain Ack.
            if (!Guid.TryParse(request.Headers["BITS-Session-Id"].ToString(), out Guid sessionId) || !sessions.TryGetValue(sessionId, out Session session))
            {
                // Cancelling a session the server does not hold is harmless.
                if (packetType == "cancel-session")
                    response.Headers["BITS-Session-Id"] = request.Headers["BITS-Session-Id"].ToString();
                else
                    await Fail(response, 400, packetType, name, "unknown session " + request.Headers["BITS-Session-Id"]);
                return;
            }
            response.Headers["BITS-Session-Id"] = sessionId.ToString("B");

            byte[] body = packetType == "fragment" ? await ReadBody(request) : null;
            string refusal = null;
            lock (session)
            {
                refusal = packetType switch
                {
                    "fragment" => Fragment(request, response, sessionId, session, body),
                    "close-session" => Close(data, sessions, sessionId, session),
                    "cancel-session" => Cancel(sessions, sessionId, session),
                    _ => "400 unsupported packet type"
                };
            }
            if (refusal != null)
                await Fail(response, int.Parse(refusal.Substring(0, 3)), packetType, session.Name, refusal.Substring(4));
        }

        /// <summary>Appends the fragment; returns "&lt;status&gt; &lt;reason&gt;" when it is refused.</summary>
        private static string Fragment(HttpRequest request, HttpResponse response, Guid sessionId, Session session, byte[] body)
        {
            Match range = Range.Match(request.Headers["Content-Range"].ToString());
            if (!range.Success)
                return "400 bad Content-Range \"" + request.Headers["Content-Range"] + "\"";
            long start = long.Parse(range.Groups[1].Value);
            long end = long.Parse(range.Groups[2].Value) + 1;
            long total = long.Parse(range.Groups[3].Value);
            if (end - start != body.Length || end > total || (session.Total ?? total) != total)
                return $"400 range {start}-{end - 1}/{total} does not fit the body ({body.Length} bytes) or the file";

            response.Headers["BITS-Received-Content-Range"] = session.Received.ToString();
            if (start > session.Received)
                return $"416 range {start}-{end - 1}/{total} leaves a gap: the server holds {session.Received} bytes";

            // Bytes the server already holds (a repeated fragment) are skipped.
            if (end > session.Received)
            {
                using (var file = new FileStream(session.TempPath, FileMode.Append, FileAccess.Write))
                {
                    file.Write(body, (int)(session.Received - start), (int)(end - session.Received));
                }
                session.Received = end;
            }
            session.Total = total;
            response.Headers["BITS-Received-Content-Range"] = session.Received.ToString();
            ManagementData.Log("BITS fragment {0}: {1} bytes {2}-{3}/{4}, holds {5}", sessionId, session.Name, start, end - 1, total, session.Received);
            return null;
        }

        private static string Close(ManagementData data, ConcurrentDictionary<Guid, Session> sessions, Guid sessionId, Session session)
        {
            sessions.TryRemove(sessionId, out _);
            if (session.Received != (session.Total ?? 0))
            {
                File.Delete(session.TempPath);
                return $"400 incomplete: {session.Received} of {session.Total} bytes";
            }
            string target = Path.Combine(data.Directory, "uploads", ClientPrefix.Replace(session.Name, string.Empty));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Move(session.TempPath, target, true);
            ManagementData.Log("BITS close-session {0}: stored \"{1}\" ({2} bytes)", sessionId, target, session.Received);
            return null;
        }

        private static string Cancel(ConcurrentDictionary<Guid, Session> sessions, Guid sessionId, Session session)
        {
            sessions.TryRemove(sessionId, out _);
            File.Delete(session.TempPath);
            ManagementData.Log("BITS cancel-session {0}: dropped {1}", sessionId, session.Name);
            return null;
        }

        private static async Task<byte[]> ReadBody(HttpRequest request)
        {
            using (var buffer = new MemoryStream())
            {
                await request.Body.CopyToAsync(buffer);
                return buffer.ToArray();
            }
        }
        /// <summary>
        /// Refusals here carry only the status code and a text body, while an error Ack in the BITS
        /// upload protocol also carries BITS-Error-Code and BITS-Error-Context headers, which this
        /// stub never sets.
        /// </summary>
        private static Task Fail(HttpResponse response, int status, string packetType, string name, string reason)
        {
            ManagementData.Log("BITS {0} {1}: refused ({2}): {3}", packetType, name, status, reason);
            response.StatusCode = status;
            return response.WriteAsync(reason);
        }
    }
}
