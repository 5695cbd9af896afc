/*
 * Serves a local JSON API over HttpListener. A background thread accepts connections and hands
 * each one to the thread pool. HandleRequest rejects any request that carries an Origin header,
 * always answers /health, and blocks every other route until AcadLicense reports activation.
 * Writes are routed by an ordered if/else chain on method and path, and reads by a switch on path
 * alone. Each route calls AcadQueries or AcadCommands, either directly or through a Handle* method
 * that parses the body with ReadBody and fills in defaults. Send serializes every result, and
 * Start must follow construction before anything is served.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixrorix.AcadMcp
{
    // HTTP control server that runs INSIDE the AutoCAD process.
    // All responses are plain JSON objects.

    /// <summary>
    /// HTTP server running inside AutoCAD. Handles REST queries and commands.
    /// </summary>
    internal class AcadMcpHttpServer
    {
        /// <summary>The currently active server instance, or null if not running.</summary>
        public static AcadMcpHttpServer Current { get; private set; }

        /// <summary>TCP port this server is listening on.</summary>
        public int Port { get; }

        /// <summary>
        /// Created and given its localhost prefix in the constructor, but it accepts nothing until
        /// Start calls Start on it; Stop closes it, which is also what ends ListenLoop.
        /// </summary>
        private readonly HttpListener _listener;
        /// <summary>
        /// Listen thread created by Start; Stop does not wait for it, it exits when GetContext
        /// throws after the listener stops.
        /// </summary>
        private Thread _thread;
        /// <summary>
        /// Set by Start and cleared by Stop; the loop only checks it between requests, so a blocked
        /// GetContext is released by the listener stopping rather than by this flag.
        /// </summary>
        private bool _running;

        /// <summary>
        /// Initializes the server bound to the given port.
        /// </summary>
        /// <param name="port">Localhost port to listen on. Defaults to 8767.</param>
        public AcadMcpHttpServer(int port = 8767)
        {
            // Port is kept only for reporting in logs and the /health response; the binding itself
            // comes from the prefix added below.
            Port      = port;
            _listener = new HttpListener();
            // The prefix binds to the host name localhost only, so requests addressed to another
            // host name or interface address do not match it.
            _listener.Prefixes.Add($"http://localhost:{port}/");
            // A client that disconnects while its response is written makes no exception, so
            // the catch block in HandleRequest never sends a second response.
            _listener.IgnoreWriteExceptions = true;
            // Current points at the most recently constructed instance, even before Start;
            // constructing a second server replaces it.
            Current   = this;
        }

        /// <summary>Starts the HttpListener and the background listen thread.</summary>
        public void Start()
        {
            // Throws if the prefix cannot be registered, for example when the port is already
            // taken, and in that case no thread is started.
            _listener.Start();
            _running = true;
            // A background thread does not keep the host process alive, so the listener never
            // blocks application shutdown.
            _thread  = new Thread(ListenLoop) { IsBackground = true, Name = "Ixrorix.AcadMCP.HTTP" };
            _thread.Start();
            McpLogger.Info($"HTTP server listening at http://localhost:{Port}/");
        }

        /// <summary>Stops the listener and signals the background thread to exit.</summary>
        public void Stop()
        {
            // Clearing the flag first means that when GetContext fails after the listener stops,
            // the loop exits instead of trying again.
            _running = false;
            // Any exception from stopping is ignored, so Stop can be called on an already stopped
            // listener.
            try { _listener.Stop(); } catch { }
            McpLogger.Info("HTTP server stopped.");
        }

        /// <summary>True if the HttpListener is currently accepting connections.</summary>
        public bool IsListening => _listener.IsListening;

        // ── Listen loop ───────────────────────────────────────────────────────

        private void ListenLoop()
        {
            // Loops once per incoming request; GetContext blocks until a request arrives.
            while (_running)
            {
                try
                {
                    // After Stop, GetContext throws HttpListenerException, which is the usual way
                    // out of this loop.
                    var ctx = _listener.GetContext();
                    // Each request runs on a thread-pool thread, so several handlers can run at
                    // once and a slow one does not hold up accepting the next connection.
                    ThreadPool.QueueUserWorkItem(_ => HandleRequest(ctx));
                }
                catch (HttpListenerException) { break; }
                catch (Exception ex)
                {
                    // Other errors are logged and the loop keeps accepting, so a single bad
                    // connection does not stop the server.
                    McpLogger.Error("Error in listen loop.", ex);
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread for one request. It checks the Origin header, routes on
        /// method and path, and ends with exactly one Send, either with the route's result or with
        /// a 500 on an exception.
        /// </summary>
        private void HandleRequest(HttpListenerContext context)
        {
            var req  = context.Request;
            var resp = context.Response;
            // The content type is set before routing, so every response, including 403 and 500, is
            // labeled JSON.
            resp.ContentType = "application/json; charset=utf-8";

            try
            {
                // Requests issued by web pages carry an Origin header; local tools do not.
                if (!string.IsNullOrEmpty(req.Headers["Origin"]))
                {
                    // Returns before routing and before the license check, so even /health is
                    // refused when an Origin header is present.
                    Send(resp, 403, new { error = "Cross-origin requests are not accepted." });
                    return;
                }

                // Upper-casing lets a method sent as "post" match the "POST" branches.
                string method = req.HttpMethod.ToUpperInvariant();
                // Trailing slashes are removed so that "/entities/" and "/entities" route the same
                // way; AbsolutePath is still percent-encoded, which is why name segments are
                // URL-decoded below.
                string path   = req.Url.AbsolutePath.TrimEnd('/');
                // ParseQueryString returns null for absent keys, which is why every lookup below
                // supplies a default with ??.
                var    qs     = HttpUtility.ParseQueryString(req.Url.Query);

                // Every branch of the chain and switch below assigns this, so the status check and
                // Send always have a value.
                object result;

                // ── Lightweight system endpoint — only health is accessible without activation ──
                // All other endpoints return an error until the license is activated.

                if (path == "/health")
                    result = new
                    {
                        status      = "ok",
                        port        = Port,
                        app         = "AutoCAD",
                        time        = DateTime.UtcNow,
                        activated   = AcadLicense.IsActivated,
                    };

                // ── License gate: block every other route until activated ─────────────
                else if (!AcadLicense.IsActivated)
                    result = new { error = "Ixrorix is not activated. In AutoCAD, open the Ixrorix ribbon tab and enter your license key to activate." };



                // ── Entity write endpoints (POST / DELETE) ────────────────────

                else if (method == "POST" && path == "/entities")
                    result = HandleCreateEntity(req);


                else if (method == "POST" && path == "/blocks")
                    result = HandleCreateBlockDefinition(req);

                else if (method == "POST" && path.StartsWith("/entity/") && path.EndsWith("/move"))
                {
                    // For "/entity/2A/move" this yields "2A"; unlike the block-attribute routes,
                    // the handle is not URL-decoded.
                    string handle = StripPrefixSuffix(path, prefix: "/entity/", suffix: "/move");
                    result = HandleMoveEntity(req, handle);
                }

                else if (method == "DELETE" && path.StartsWith("/entity/"))
                    result = AcadCommands.DeleteEntity(path.Substring("/entity/".Length));

                // PATCH .../block-attributes must come before the generic PATCH /entity/... route
                else if (method == "PATCH" && path.StartsWith("/entity/") && path.EndsWith("/block-attributes"))
                {
                    // The path segment is URL-decoded, so an encoded handle such as "2%41" becomes
                    // "2A" before the lookup.
                    string blockInsertHandle = HttpUtility.UrlDecode(
                        StripPrefixSuffix(path, prefix: "/entity/", suffix: "/block-attributes"));
                    // The body supplies the tag-to-value map; the handle comes only from the path.
                    result = HandleUpdateBlockAttributes(req, blockInsertHandle);
                }
                else if (method == "PATCH" && path.StartsWith("/entity/"))
                    result = HandleUpdateEntity(req, path.Substring("/entity/".Length));

                else if (method == "POST" && path == "/selection")
                    result = HandleSelectionPost(req);

                else if (method == "DELETE" && path == "/selection")
                    result = AcadQueries.ClearSelection();

                else if (method == "POST" && path == "/view/zoom")
                    result = HandleZoom(req);

                else if (method == "POST" && path == "/drawing/layers")
                    result = HandleCreateLayer(req);

                else if (method == "PATCH" && path.StartsWith("/drawing/layers/"))
                    result = HandleUpdateLayer(req, HttpUtility.UrlDecode(path.Substring("/drawing/layers/".Length)));

                else if (method == "PATCH" && path == "/entities/batch")
                    result = HandleBatchUpdate(req);

                // ── Read endpoints (GET) ───────────────────────────────────────

                else switch (path)
                {
                    // This switch does not check the method, so any request not claimed by a
                    // branch above, with any method, is served as a read of its path.
                    case "/drawing/info":
                        // Entity counting is on unless include_entity_count is "false" or "0".
                        result = AcadQueries.GetDrawingInfo(
                            includeEntityCount: ParseQueryBool(qs["include_entity_count"], true));
                        break;

                    // Only a GET-style request reaches here, because POST /drawing/layers is taken
                    // by the create branch above.
                    case "/drawing/layers":
                        result = AcadQueries.GetLayers();
                        break;

                    case "/drawing/layers/summary":
                        result = AcadQueries.GetLayersSummary();
                        break;

                    case "/drawing/blocks":
                        // Per-block entity counts default to on, like include_entity_count.
                        result = AcadQueries.GetBlocks(
                            includeEntityCounts: ParseQueryBool(qs["include_entity_counts"], true));
                        break;

                    case "/drawing/health":
                        result = AcadQueries.GetDrawingHealth();
                        break;

                    case "/drawing/summary":
                        // The per-layer breakdown defaults to off and is on only for "true" or
                        // "1".
                        result = AcadQueries.GetEntitySummary(
                            includeLayerBreakdown: ParseQueryBool(qs["include_layer_breakdown"], false));
                        break;

                    case "/elements/comparison":
                        // Missing filters are passed as empty strings, never null.
                        result = AcadQueries.GetElementsForComparison(
                            layers:      qs["layers"]      ?? "",
                            blockNames:  qs["block_names"]  ?? "",
                            types:       qs["types"]        ?? "");
                        break;

                    // Missing filters are passed as empty strings; if both pagination fields are
                    // left out, the first 50 entities are returned.
                    case "/entities":
                        // limit is clamped to at least 1 and offset to at least 0, so limit=-5
                        // becomes 1 and a non-numeric limit falls back to 50; include_vertices
                        // uses the plain parser, so it is off unless "true" or "1".
                        result = AcadQueries.GetEntities(
                            layer:           qs["layer"]          ?? "",
                            type:            qs["type"]           ?? "",
                            textContains:    qs["text_contains"]  ?? "",
                            blockName:       qs["block_name"]     ?? "",
                            limit:           Math.Max(1, ParseInt(qs["limit"],  50)),
                            offset:          Math.Max(0, ParseInt(qs["offset"],  0)),
                            afterHandle:     qs["after_handle"]   ?? "",
                            includeVertices: ParseBool(qs["include_vertices"]),
                            returnMeta:      ParseQueryBool(qs["return_meta"], false));
                        break;

                    case "/entities/count":
                        // Takes the same four filters as /entities, with no paging.
                        result = AcadQueries.CountEntities(
                            layer:        qs["layer"]         ?? "",
                            type:         qs["type"]          ?? "",
                            textContains: qs["text_contains"] ?? "",
                            blockName:    qs["block_name"]    ?? "");
                        break;

                    default:
                        // The block-attributes test must come before the generic /entity/ test;
                        // otherwise "/entity/2A/block-attributes" would be looked up as the handle
                        // "2A/block-attributes".
                        if (path.StartsWith("/entity/") && path.EndsWith("/block-attributes"))
                            result = AcadQueries.GetBlockReferenceAttributes(
                                HttpUtility.UrlDecode(
                                    StripPrefixSuffix(path, prefix: "/entity/", suffix: "/block-attributes")));
                        else if (path.StartsWith("/entity/"))
                            result = AcadQueries.GetEntityByHandle(path.Substring("/entity/".Length));
                        else if (path.StartsWith("/drawing/blocks/") && path.EndsWith("/attributes"))
                            result = AcadQueries.GetBlockAttributeDefs(
                                HttpUtility.UrlDecode(
                                    StripPrefixSuffix(path, prefix: "/drawing/blocks/", suffix: "/attributes")));
                        else
                            result = new { error = "Unknown route: " + method + " " + path };
                        break;
                }

                // Results holding an "error" key or property become 404; every other result is
                // sent with 200.
                int status = IsError(result) ? 404 : 200;
                Send(resp, status, result);
            }
            catch (Exception ex)
            {
                // Any exception from parsing, routing or a query or command is logged here, so the
                // listen loop never sees it.
                McpLogger.Error("Error handling request.", ex);
                // The exception message is returned as the error text with status 500.
                Send(resp, 500, new { error = ex.Message });
            }
        }

        // ── Write endpoint handlers ───────────────────────────────────────────

        private static object HandleCreateEntity(HttpListenerRequest req)
        {
            // An empty body, malformed JSON or a top-level array all return the same error object.
            var body = ReadBody(req);
            if (body == null) return new { error = "Invalid or empty JSON body." };

            // The type is lower-cased, so "LINE" and "Line" both select the line case.
            string eType   = (body["entity_type"]?.Value<string>() ?? "").ToLowerInvariant();
            // Layer and color are shared by every entity type; -1 stands for a color index that
            // was not supplied.
            string layer   = body["layer"]?.Value<string>()        ?? "";
            // Read as int? so that an explicit JSON null also falls back to -1.
            int    colorIdx = body["color_index"]?.Value<int?>()   ?? -1;

            // Whitespace is not rejected here; a type of " " skips this check and reaches the
            // unknown-type default.
            if (string.IsNullOrEmpty(eType))
                return new { error = "Field 'entity_type' is required. Use: line, circle, arc, text, mtext, polyline, hatch." };

            switch (eType)
            {
                case "line":
                    // Missing coordinates default to 0, so a body containing only the type creates
                    // a line from the origin to itself.
                    return AcadCommands.CreateLine(
                        body["x1"]?.Value<double>() ?? 0,
                        body["y1"]?.Value<double>() ?? 0,
                        body["x2"]?.Value<double>() ?? 0,
                        body["y2"]?.Value<double>() ?? 0,
                        layer, colorIdx);

                case "circle":
                    // The radius defaults to 1 when absent, and the center defaults to the origin.
                    return AcadCommands.CreateCircle(
                        body["cx"]?.Value<double>()     ?? 0,
                        body["cy"]?.Value<double>()     ?? 0,
                        body["radius"]?.Value<double>() ?? 1,
                        layer, colorIdx);

                case "arc":
                    // The default angles are 0 and 180, so an arc with no angles given spans half
                    // a circle.
                    return AcadCommands.CreateArc(
                        body["cx"]?.Value<double>()          ?? 0,
                        body["cy"]?.Value<double>()          ?? 0,
                        body["radius"]?.Value<double>()      ?? 1,
                        body["start_angle"]?.Value<double>() ?? 0,
                        body["end_angle"]?.Value<double>()   ?? 180,
                        layer, colorIdx);

                case "text":
                    // The default text height is 2.5 and the default rotation 0; the text string
                    // defaults to empty.
                    return AcadCommands.CreateText(
                        body["x"]?.Value<double>()       ?? 0,
                        body["y"]?.Value<double>()       ?? 0,
                        body["text"]?.Value<string>()    ?? "",
                        body["height"]?.Value<double>()  ?? 2.5,
                        body["rotation"]?.Value<double>() ?? 0,
                        layer, colorIdx);

                case "mtext":
                    // The width defaults to 0, and it is passed through as given.
                    return AcadCommands.CreateMText(
                        body["x"]?.Value<double>()      ?? 0,
                        body["y"]?.Value<double>()      ?? 0,
                        body["text"]?.Value<string>()   ?? "",
                        body["height"]?.Value<double>() ?? 2.5,
                        body["width"]?.Value<double>()  ?? 0,
                        layer, colorIdx);

                case "polyline":
                    // Each vertex is a JSON array of numbers, so [[0,0],[10,0],[10,5]] becomes
                    // three double arrays; no length check is made here.
                    var verts = body["vertices"]?.ToObject<List<double[]>>() ?? new List<double[]>();
                    // closed defaults to false when absent.
                    return AcadCommands.CreatePolyline(
                        verts,
                        body["closed"]?.Value<bool>() ?? false,
                        layer, colorIdx);

                case "hatch":
                    // Vertices are parsed the same way as for polyline and form the hatch boundary
                    // passed to CreateHatch.
                    var hverts = body["vertices"]?.ToObject<List<double[]>>() ?? new List<double[]>();
                    // The pattern defaults to "SOLID" with scale 1.0 and angle 0.0.
                    return AcadCommands.CreateHatch(
                        hverts,
                        body["pattern"]?.Value<string>()       ?? "SOLID",
                        body["pattern_scale"]?.Value<double>() ?? 1.0,
                        body["pattern_angle"]?.Value<double>() ?? 0.0,
                        layer, colorIdx);

                case "block":
                    // An empty block name is not rejected here; it is passed on to
                    // CreateBlockInsert as it is.
                    string blockName = body["block_name"]?.Value<string>() ?? "";
                    double bx        = body["x"]?.Value<double>()         ?? 0;
                    double by        = body["y"]?.Value<double>()         ?? 0;
                    // The scale defaults to 1.0, and one value is passed for both axes.
                    double bscale    = body["scale"]?.Value<double>()     ?? 1.0;
                    double brot      = body["rotation"]?.Value<double>()  ?? 0;
                    // Null when "attributes" is missing or is not an object, and CreateBlockInsert
                    // receives that null.
                    var    blockAttrs = ParseStringDict(body["attributes"]);
                    return AcadCommands.CreateBlockInsert(
                        blockName, bx, by, bscale, brot, layer, colorIdx, blockAttrs);

                default:
                    // Because the type was lower-cased above, the message echoes the lower-cased
                    // form.
                    return new { error = "Unknown entity type '" + eType + "'. Use: line, circle, arc, text, mtext, polyline, hatch, block." };
            }
        }


        /// <summary>
        /// Validates the block name, reads an optional base point and turns the entity and
        /// attribute-definition arrays into spec lists for CreateBlockDefinition.
        /// </summary>
        private static object HandleCreateBlockDefinition(HttpListenerRequest req)
        {
            var body = ReadBody(req);
            if (body == null) return new { error = "Invalid or empty JSON body." };

            string blockName = body["block_name"]?.Value<string>() ?? "";
            // Unlike entity creation, a whitespace-only name is rejected here.
            if (string.IsNullOrWhiteSpace(blockName))
                return new { error = "Field 'block_name' is required." };

            // base_point may be missing or short: [5] gives bpx 5 and bpy 0, and a missing field
            // gives 0, 0.
            var  basePoint  = body["base_point"]?.ToObject<double[]>();
            double bpx      = basePoint != null && basePoint.Length > 0 ? basePoint[0] : 0;
            double bpy      = basePoint != null && basePoint.Length > 1 ? basePoint[1] : 0;
            // A missing or non-array "entities" gives an empty list, not an error, so a block with
            // no geometry reaches CreateBlockDefinition.
            var entities    = ParseBlockEntities(body["entities"]);
            var attrDefs    = ParseAttributeDefs(body["attribute_defs"]);

            return AcadCommands.CreateBlockDefinition(blockName, entities, attrDefs, bpx, bpy);
        }

        /// <summary>
        /// Reads a JSON object into a Dictionary&lt;string,string&gt;,
        /// mapping missing values to "". Returns null when the token is not an object.
        /// </summary>
        private static Dictionary<string, string> ParseStringDict(JToken token)
        {
            // Any non-object token, including null, yields null rather than an empty dictionary,
            // so callers can tell "not given" from "given but empty".
            var obj = token as JObject;
            if (obj == null) return null;
            var result = new Dictionary<string, string>();
            foreach (var prop in obj.Properties())
                result[prop.Name] = prop.Value?.Value<string>() ?? "";
            return result;
        }

        /// <summary>
        /// Turns each object in the array into a BlockEntitySpec with every field filled in,
        /// whatever entity_type says.
        /// </summary>
        private static List<BlockEntitySpec> ParseBlockEntities(JToken token)
        {
            var result = new List<BlockEntitySpec>();
            var arr = token as JArray;
            // A missing or non-array token gives an empty list rather than null.
            if (arr == null) return result;
            foreach (var item in arr)
            {
                var obj = item as JObject;
                // Items that are not objects, such as numbers or strings, are silently skipped.
                if (obj == null) continue;
                // Every field gets a default: Radius is 0 here, unlike the 1 used by top-level
                // circle creation, while EndAngle 180 and Height 2.5 match it.
                result.Add(new BlockEntitySpec
                {
                    EntityType = obj["entity_type"]?.Value<string>()  ?? "",
                    X1         = obj["x1"]?.Value<double>()           ?? 0,
                    Y1         = obj["y1"]?.Value<double>()           ?? 0,
                    X2         = obj["x2"]?.Value<double>()           ?? 0,
                    Y2         = obj["y2"]?.Value<double>()           ?? 0,
                    Cx         = obj["cx"]?.Value<double>()           ?? 0,
                    Cy         = obj["cy"]?.Value<double>()           ?? 0,
                    Radius     = obj["radius"]?.Value<double>()       ?? 0,
                    StartAngle = obj["start_angle"]?.Value<double>()  ?? 0,
                    EndAngle   = obj["end_angle"]?.Value<double>()    ?? 180,
                    X          = obj["x"]?.Value<double>()            ?? 0,
                    Y          = obj["y"]?.Value<double>()            ?? 0,
                    Text       = obj["text"]?.Value<string>()         ?? "",
                    Height     = obj["height"]?.Value<double>()       ?? 2.5,
                    Rotation   = obj["rotation"]?.Value<double>()     ?? 0,
                    Width      = obj["width"]?.Value<double>()        ?? 0,
                    Vertices   = obj["vertices"]?.ToObject<List<double[]>>(),
                    Closed     = obj["closed"]?.Value<bool>()         ?? false,
                });
            }
            // Vertices stays null when absent, unlike top-level polyline creation, which
            // substitutes an empty list.
            return result;
        }

        /// <summary>
        /// Builds AttributeDefSpec entries in the same way, skipping non-object items and returning
        /// an empty list for a missing array.
        /// </summary>
        private static List<AttributeDefSpec> ParseAttributeDefs(JToken token)
        {
            var result = new List<AttributeDefSpec>();
            var arr = token as JArray;
            if (arr == null) return result;
            foreach (var item in arr)
            {
                var obj = item as JObject;
                if (obj == null) continue;
                // Height defaults to 2.5, and Invisible and Constant default to false, matching
                // the entity text defaults.
                result.Add(new AttributeDefSpec
                {
                    Tag          = obj["tag"]?.Value<string>()          ?? "",
                    Prompt       = obj["prompt"]?.Value<string>()       ?? "",
                    DefaultValue = obj["default_value"]?.Value<string>() ?? "",
                    X            = obj["x"]?.Value<double>()            ?? 0,
                    Y            = obj["y"]?.Value<double>()            ?? 0,
                    Height       = obj["height"]?.Value<double>()       ?? 2.5,
                    Invisible    = obj["invisible"]?.Value<bool>()      ?? false,
                    Constant     = obj["constant"]?.Value<bool>()       ?? false,
                });
            }
            return result;
        }

        /// <summary>
        /// Absent fields reach UpdateEntity as null, so a body with only "layer" passes null text
        /// and color.
        /// </summary>
        private static object HandleUpdateEntity(HttpListenerRequest req, string handle)
        {
            var body = ReadBody(req);
            if (body == null) return new { error = "Invalid or empty JSON body." };

            // Reads "text" from the body, which is named textString on the command side.
            return AcadCommands.UpdateEntity(
                handle,
                layer:      body["layer"]?.Value<string>(),
                textString: body["text"]?.Value<string>(),
                colorIndex: body["color_index"]?.Value<int?>());
        }

        /// <summary>
        /// Builds a tag-to-value map from the "attributes" object and passes it, with the handle
        /// from the path, to UpdateBlockReferenceAttributes.
        /// </summary>
        private static object HandleUpdateBlockAttributes(HttpListenerRequest req, string blockInsertHandle)
        {
            var body = ReadBody(req);
            if (body == null) return new { error = "Invalid or empty JSON body." };

            var attrsObj = body["attributes"] as JObject;
            if (attrsObj == null)
                return new { error = "JSON must include an 'attributes' object mapping tag names to string values." };

            // Tags are matched case-insensitively; if the body has both "TAG" and "tag", the later
            // one overwrites the earlier.
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var prop in attrsObj.Properties())
                dict[prop.Name] = prop.Value == null || prop.Value.Type == JTokenType.Null
                    ? "" : prop.Value.ToString();

            return AcadCommands.UpdateBlockReferenceAttributes(blockInsertHandle, dict);
        }

        /// <summary>
        /// Each missing delta is 0, so {"dx":5} moves by (5, 0, 0).
        /// </summary>
        private static object HandleMoveEntity(HttpListenerRequest req, string handle)
        {
            var body = ReadBody(req);
            if (body == null) return new { error = "Invalid or empty JSON body." };
            return AcadCommands.MoveEntity(
                handle,
                body["dx"]?.Value<double>() ?? 0,
                body["dy"]?.Value<double>() ?? 0,
                body["dz"]?.Value<double>() ?? 0);
        }

        /// <summary>
        /// Reads and parses the JSON request body.
        /// Returns null if the body is empty or cannot be parsed.
        /// </summary>
        private static JObject ReadBody(HttpListenerRequest req)
        {
            // Reads the whole body as UTF-8 whatever the request's declared charset; disposing the
            // reader also closes the input stream, so the body can be read only once per request.
            string raw;
            using (var reader = new StreamReader(req.InputStream, Encoding.UTF8))
                raw = reader.ReadToEnd();
            // A body of only whitespace counts as empty.
            if (string.IsNullOrWhiteSpace(raw)) return null;
            try
            {
                // Only a top-level JSON object parses; an array or a scalar throws, and the catch
                // turns that into null.
                return JObject.Parse(raw);
            }
            catch { return null; }
        }

        /// <summary>
        /// Collects handles and filter fields from the body and passes them, with a default limit
        /// of 1000, to SelectEntities.
        /// </summary>
        private static object HandleSelectionPost(HttpListenerRequest req)
        {
            var body = ReadBody(req);
            if (body == null) return new { error = "Request body is empty or contains invalid JSON." };

            // A missing "handles" gives an empty array, never null.
            var handles = body["handles"]?.ToObject<string[]>() ?? Array.Empty<string>();
            string layer = body["layer"]?.Value<string>() ?? "";
            string type  = body["type"]?.Value<string>()  ?? "";
            string block = body["block_name"]?.Value<string>() ?? "";
            string text  = body["text_contains"]?.Value<string>() ?? "";  // payload key is text_contains
            // Read as a plain int, so an explicit JSON null for "limit" throws and becomes a 500.
            int limit    = body["limit"]?.Value<int>() ?? 1000;

            return AcadQueries.SelectEntities(handles, layer, type, block, text, limit);
        }

        private static object HandleZoom(HttpListenerRequest req)
        {
            // The body is optional here: an empty or invalid body becomes an empty object, so
            // every field takes its default.
            var body = ReadBody(req) ?? new JObject();

            var handles = body["handles"]?.ToObject<string[]>() ?? Array.Empty<string>();
            string layer = body["layer"]?.Value<string>() ?? "";
            string type  = body["type"]?.Value<string>()  ?? "";
            string block = body["block_name"]?.Value<string>() ?? "";
            string text  = body["text_contains"]?.Value<string>() ?? "";  // payload key is text_contains
            int limit    = body["limit"]?.Value<int>() ?? 1000;
            // The margin defaults to 0.10 and highlighting to true; both are passed on to
            // ZoomToEntities unchanged.
            double margin = body["margin"]?.Value<double>() ?? 0.10;
            bool highlight = body["highlight"]?.Value<bool>() ?? true;

            return AcadQueries.ZoomToEntities(handles, layer, type, block, text, limit, margin, highlight);
        }

        /// <summary>
        /// Requires a non-blank name; the other layer properties are optional.
        /// </summary>
        private static object HandleCreateLayer(HttpListenerRequest req)
        {
            var body = ReadBody(req);
            if (body == null) return new { error = "Invalid or empty JSON body." };
            string name = body["name"]?.Value<string>() ?? "";
            if (string.IsNullOrWhiteSpace(name)) return new { error = "Field 'name' is required." };
            // A missing color gives -1, while lineweight and plottable stay null when absent, so
            // CreateLayer receives both sentinel and null forms.
            int colorIdx    = body["color_index"]?.Value<int>() ?? -1;
            string linetype = body["linetype"]?.Value<string>() ?? "";
            int? lw         = body["lineweight"]?.Value<int?>();
            bool? plottable = body["plottable"]?.Value<bool?>();
            string desc     = body["description"]?.Value<string>() ?? "";
            return AcadCommands.CreateLayer(name, colorIdx, linetype, lw, plottable, desc);
        }

        /// <summary>
        /// The layer name comes URL-decoded from the path, so "/drawing/layers/Wall%20A" updates
        /// "Wall A".
        /// </summary>
        private static object HandleUpdateLayer(HttpListenerRequest req, string name)
        {
            var body = ReadBody(req);
            if (body == null) return new { error = "Invalid or empty JSON body." };
            // Every property is nullable and is null when absent, so a body such as
            // {"is_frozen":true} passes only that change with everything else null.
            return AcadCommands.UpdateLayer(
                name,
                colorIndex: body["color_index"]?.Value<int?>(),
                linetype: body["linetype"]?.Value<string>(),
                lineweight: body["lineweight"]?.Value<int?>(),
                isOn: body["is_on"]?.Value<bool?>(),
                isFrozen: body["is_frozen"]?.Value<bool?>(),
                isLocked: body["is_locked"]?.Value<bool?>(),
                isPlottable: body["is_plottable"]?.Value<bool?>(),
                description: body["description"]?.Value<string>());
        }

        /// <summary>
        /// Uses the same handle and filter fields as selection, plus the new layer and color to
        /// apply to the entities that match.
        /// </summary>
        private static object HandleBatchUpdate(HttpListenerRequest req)
        {
            var body = ReadBody(req);
            if (body == null) return new { error = "Invalid or empty JSON body." };
            var handles = body["handles"]?.ToObject<string[]>() ?? Array.Empty<string>();
            string layer = body["layer"]?.Value<string>() ?? "";
            string type = body["type"]?.Value<string>() ?? "";
            string block = body["block_name"]?.Value<string>() ?? "";
            string text = body["text_contains"]?.Value<string>() ?? "";
            int limit = body["limit"]?.Value<int>() ?? 1000;
            // Both new values stay null when absent; no check is made here that at least one of
            // them was given.
            string newLayer = body["new_layer"]?.Value<string>();
            int? newColor = body["new_color_index"]?.Value<int?>();
            return AcadCommands.BatchUpdateEntities(handles, layer, type, block, text, limit, newLayer, newColor);
        }

        // ── Helpers ───────────────────────────────────────────────────────────

        /// <summary>
        /// Returns true when the result object is a dictionary containing an "error" key, or an
        /// object, such as the anonymous error results, with an "error" property.
        /// Used to map such error results to HTTP 404 instead of 200.
        /// </summary>
        private static bool IsError(object result)
        {
            return result is IDictionary dict
                ? dict.Contains("error")
                : result?.GetType().GetProperty("error") != null;
        }

        /// <summary>
        /// Serializes <paramref name="data"/> to JSON and writes it to the response stream.
        /// </summary>
        /// <param name="resp">HTTP response object.</param>
        /// <param name="code">HTTP status code to send.</param>
        /// <param name="data">Object to serialize (anonymous type or plain object).</param>
        private static void Send(HttpListenerResponse resp, int code, object data)
        {
            // The status must be set before the body is written, because writing the first bytes
            // sends the headers.
            resp.StatusCode = code;
            string json = JsonConvert.SerializeObject(data, Formatting.None);
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            // The content length is set from the UTF-8 byte count, not from the string length, so
            // non-ASCII text is counted correctly.
            resp.ContentLength64 = bytes.Length;
            resp.OutputStream.Write(bytes, 0, bytes.Length);
            // Closing the output stream completes the response; it is the only step that ends the
            // exchange.
            resp.OutputStream.Close();
        }

        /// <summary>Parses an integer query parameter, returning <paramref name="fallback"/> on failure.</summary>
        private static int ParseInt(string value, int fallback)
            => int.TryParse(value, out int n) ? n : fallback;

        /// <summary>Parses a boolean query parameter. Accepts "true"/"1" (true) and anything else (false).</summary>
        private static bool ParseBool(string value)
            => value?.Equals("true", StringComparison.OrdinalIgnoreCase) == true || value == "1";

        /// <summary>
        /// Parses a boolean query parameter with an explicit default.
        /// Accepts "false"/"0" → false, "true"/"1" → true, empty/null/anything else → <paramref name="defaultValue"/>.
        /// Used for query params where the default differs from false (e.g. include_entity_count=true).
        /// </summary>
        private static bool ParseQueryBool(string value, bool defaultValue)
        {
            // Blank or missing values keep the default.
            if (string.IsNullOrWhiteSpace(value)) return defaultValue;
            // "false" and "0" win over the default, so include_entity_count=0 turns counting off.
            if (value.Equals("false", StringComparison.OrdinalIgnoreCase) || value == "0") return false;
            if (value.Equals("true",  StringComparison.OrdinalIgnoreCase) || value == "1") return true;
            // Any other value, such as "yes", falls back to the default instead of being read as
            // false.
            return defaultValue;
        }

        /// <summary>
        /// Strips a known prefix and suffix from a URL path string.
        /// Example: StripPrefixSuffix("/entity/abc/attributes", "/entity/", "/attributes") → "abc"
        /// </summary>
        /// <param name="value">Full path string.</param>
        /// <param name="prefix">Known leading prefix to remove.</param>
        /// <param name="suffix">Known trailing suffix to remove.</param>
        private static string StripPrefixSuffix(string value, string prefix, string suffix)
            => value.Substring(prefix.Length, value.Length - prefix.Length - suffix.Length);
    }
}
