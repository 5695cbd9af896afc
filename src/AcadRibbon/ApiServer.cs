/*
 * Runs an HTTP listener on a background thread and hands each accepted request to the thread pool,
 * where Handle checks it and routes it by method and path. Each request passes five gates in
 * order: local origin, a rejected header or method, the Host header, the access token, and
 * dispatcher responsiveness. Before routing, the layout and document named in the query are
 * recorded in LayoutResolver and DocumentResolver, and DocumentScope is cleared when the request
 * ends, so that shared state belongs to one request at a time. Most writes go through RunGuarded,
 * which checks the license and runs the work through CommandDispatcher. Read routes call the query
 * services directly, and each result is written as JSON with a status taken from the result or
 * from the exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using App.Licensing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Reports;
using StringTables;

namespace AcadRibbon
{
    /// <summary>
    /// Servidor HTTP embebido en el plugin.
    /// Expone AutoCAD como servicios REST accesibles desde el servidor MCP.
    /// </summary>
    internal partial class ApiServer
    {
        /// <summary>
        /// The cap is 8 × 1024 × 1024 bytes. ReadRequestBody checks it twice: against the declared
        /// Content-Length, and against the bytes actually read, so a body with no declared length
        /// is capped as well.
        /// </summary>
        private const int MaxRequestBodyBytes = 8388608;

        /// <summary>
        /// The listener is created once in the constructor and is never replaced. Stop stops it,
        /// and the same instance serves Port, IsListening and the Host check.
        /// </summary>
        private readonly HttpListener _listener;
        private Thread _listenerThread;
        /// <summary>
        /// Start sets this flag before the listener thread starts, and ListenLoop reads it before
        /// each GetContext call. Clearing it alone does not unblock a waiting GetContext, so Stop
        /// also stops the listener.
        /// </summary>
        private bool _running;
        private readonly int _port;

        public int Port => _port;
        public bool IsListening => _listener.IsListening;

        /// <summary>Instancia actual.</summary>
        public static ApiServer Current { get; private set; }

        /// <summary>
        /// Only builds and configures the listener. Nothing is accepted until Start is called. The
        /// port is used both for the listener prefix and later to check each request's Host header.
        /// </summary>
        public ApiServer(int port = 8767)
        {
            _port = port;
            _listener = new HttpListener();
            // The prefix is a format string from the string table, filled with the port, so
            // changing the port changes the only address the listener binds.
            _listener.Prefixes.Add(string.Format(StringTable.Text346(), port));
            // A client that disconnects while its response is written makes no exception, so
            // no catch block in Handle writes a second response after the headers were sent.
            _listener.IgnoreWriteExceptions = true;
            // Current always points at the most recently constructed server, even if that server
            // has not been started.
            Current = this;
        }

        /// <summary>
        /// The listener starts before the thread, and _running is set before it, so the first
        /// GetContext call in ListenLoop finds a started listener and the loop condition is true.
        /// </summary>
        public void Start()
        {
            _listener.Start();
            _running = true;
            // A background thread does not keep the process alive when the host exits, so a server
            // that is never stopped does not block shutdown.
            _listenerThread = new Thread(ListenLoop)
            {
                IsBackground = true,
                Name = StringTable.Text347()
            };
            _listenerThread.Start();
            DiagnosticLog.LogInfo(string.Format(StringTable.Text348(), Port));
        }

        /// <summary>
        /// Clearing the flag first and then stopping the listener makes a GetContext call blocked
        /// in ListenLoop throw HttpListenerException, which the loop treats as its exit. Errors
        /// from Stop are swallowed, and the thread is not joined, so Stop returns without waiting
        /// for the loop to end.
        /// </summary>
        public void Stop()
        {
            _running = false;
            try { _listener.Stop(); } catch { }
            DiagnosticLog.LogInfo(StringTable.Text349());
        }

        /// <summary>
        /// Accepts one request at a time on the dedicated thread and returns to GetContext right
        /// away, so a slow handler does not hold up the next accept. Any exception other than
        /// HttpListenerException is logged and the loop continues.
        /// </summary>
        private void ListenLoop()
        {
            while (_running)
            {
                try
                {
                    // Blocks until a request arrives or the listener is stopped.
                    var context = _listener.GetContext();
                    // Procesamos en el thread pool; las llamadas a AutoCAD se marshallan al main thread
                    ThreadPool.QueueUserWorkItem(delegate { Handle(context); });
                }
                catch (HttpListenerException)
                {
                    break; // Listener fue detenido
                }
                catch (Exception ex)
                {
                    DiagnosticLog.LogError(StringTable.Text350(), ex);
                }
            }
        }

        // ============================================================
        // RUTEO y autenticación
        // ============================================================

        private void Handle(HttpListenerContext context)
        {
            // Every response leaves through WriteResponse exactly once: from a gate, from the
            // route result, or from one of the catch blocks. The finally block runs on every one
            // of these paths.
            var request = context.Request;
            var response = context.Response;
            // The content type and the two extra headers are set before any check, so rejections
            // such as 403 and 401 carry them too.
            response.ContentType = StringTable.Text351();
            response.Headers.Add(StringTable.Text352(), StringTable.Text353());
            response.Headers.Add(StringTable.Text354(), StringTable.Text355());

            try
            {
                // The method is upper-cased before it is compared with the route strings. Trailing
                // slashes are removed from the path, so "/x/" and "/x" reach the same branch.
                var method = request.HttpMethod.ToUpperInvariant();
                var path = request.Url.AbsolutePath.TrimEnd('/');
                // A key missing from the query gives null. Most read routes below replace that
                // null with a fallback through the null-coalescing operator or the Parse helpers.
                var query = HttpUtility.ParseQueryString(request.Url.Query);

                // Origin is checked before anything else, so a non-local caller gets 403 even with
                // a valid token.
                if (!AccessTokenGuard.IsLocalRequest(request))
                {
                    WriteResponse(response, 403, new ValueHolder<string>(StringTable.Text356()));
                    return;
                }

                // Having the header named by this table entry at all, with any value, is enough to
                // refuse the request. So is the one method named here.
                if (!string.IsNullOrEmpty(request.Headers[StringTable.Text357()]) ||
                    method == StringTable.Text358())
                {
                    WriteResponse(response, 403, new ValueHolder<string>(StringTable.Text359()));
                    return;
                }

                // The Host header must match a local host and this server's port, so a request
                // sent to this listener under another host name is refused.
                if (!AccessTokenGuard.IsLocalHostHeader(request.Headers[StringTable.Text360()], Port))
                {
                    WriteResponse(response, 403, new ValueHolder<string>(StringTable.Text361()));
                    return;
                }

                // Without a valid token, exactly one method and path pair still answers 200 with a
                // short two-field payload. Every other request gets 401, so that pair works as an
                // unauthenticated probe.
                if (!AccessTokenGuard.IsTokenValid(request.Headers[StringTable.Text362()]))
                {
                    if (method == StringTable.Text363() && path == StringTable.Text364())
                        WriteResponse(response, 200, new AuthStatus<string, bool>(StringTable.Text365(), true));
                    else
                        WriteResponse(response, 401, new ValueHolder<string>(StringTable.Text366()));
                    return;
                }

                // The same pair also skips the responsiveness check, so it answers while
                // CommandDispatcher reports itself unresponsive. Every other route gets 503 in
                // that state.
                if ((method != StringTable.Text363() || path != StringTable.Text364()) &&
                    !CommandDispatcher.CheckResponsive())
                {
                    WriteResponse(response, 503, new ValueHolder<string>(StringTable.Text367()));
                    return;
                }

                // These values are recorded before routing, so handlers and the services they call
                // can read them. A null from a missing key is passed on as is. ReadRequestBody may
                // later replace the layout with one named in the body.
                LayoutResolver.SetRequested(query[StringTable.Text229()]);
                DocumentResolver.SetRequested(query[StringTable.Text368()]);

                // Exactly one branch of the chain below assigns the result. Branches are tested
                // top to bottom, so a more specific branch must come before a general one with the
                // same method.
                object result;
                if (path == StringTable.Text364())
                {
                    // The status route is matched by path alone. It runs outside RunGuarded, so it
                    // reports port, time in UTC and license state even when the license would
                    // block other routes.
                    result = new LicenseStatus<string, int, string, DateTime, bool, string, int?>(
                        StringTable.Text365(), Port, StringTable.Text369(), DateTime.UtcNow,
                        License.IsActivated, License.State, License.DaysSinceLastCheck);
                }
                else if (method == StringTable.Text370() && path == StringTable.Text371())
                    result = RunGuarded(() => Draw(request));
                else if (method == StringTable.Text370() && path == StringTable.Text372())
                    result = RunGuarded(() => CreateBlockDefinition(request));
                else if (method == StringTable.Text370() && path.StartsWith(StringTable.Text373()) &&
                         path.EndsWith(StringTable.GetString374()))
                {
                    // The handle is the text between the prefix and the suffix. Unlike the
                    // attribute route below, it is used without URL decoding.
                    string handle = StripAffixes(path, StringTable.Text373(), StringTable.GetString374());
                    // The handle is held in a local before the lambda, so the callback uses the
                    // value computed on this request's thread.
                    result = RunGuarded(() => MoveEntity(request, handle));
                }
                else if (method == StringTable.GetString375() && path.StartsWith(StringTable.Text373()))
                    result = RunGuarded(() => DrawingTools.EraseEntity(path.Substring(StringTable.Text373().Length)));
                else if (method == StringTable.GetString376() && path.StartsWith(StringTable.Text373()) &&
                         path.EndsWith(StringTable.GetString377()))
                {
                    // This branch must stay ahead of the general prefix branch with the same
                    // method just below. Otherwise a handle path ending in the attribute suffix
                    // would reach ModifyEntity whole, suffix included.
                    string handle = HttpUtility.UrlDecode(StripAffixes(path, StringTable.Text373(), StringTable.GetString377()));
                    result = RunGuarded(() => UpdateBlockAttributes(request, handle));
                }
                else if (method == StringTable.GetString376() && path.StartsWith(StringTable.Text373()))
                    result = RunGuarded(() => ModifyEntity(request, path.Substring(StringTable.Text373().Length)));
                else if (method == StringTable.Text370() && path == StringTable.GetString378())
                    result = RunGuarded(() => CreateLayer(request));
                else if (method == StringTable.GetString376() && path.StartsWith(StringTable.GetString379()))
                    result = RunGuarded(() => UpdateLayer(request, HttpUtility.UrlDecode(path.Substring(StringTable.GetString379().Length))));
                else if (method == StringTable.GetString376() && path == StringTable.GetString380())
                    result = RunGuarded(() => UpdateEntities(request));
                else if (method == StringTable.GetString376() && path.StartsWith(StringTable.GetString381()) &&
                         path.EndsWith(StringTable.GetString382()))
                {
                    // As with handles, the suffixed block route must be tested before the general
                    // block prefix route below, which would otherwise treat the suffix as part of
                    // the block name.
                    string blockName = HttpUtility.UrlDecode(StripAffixes(path, StringTable.GetString381(), StringTable.GetString382()));
                    result = RunGuarded(() => RenameAttribute(request, blockName));
                }
                else if (method == StringTable.GetString376() && path.StartsWith(StringTable.GetString381()))
                {
                    // The block name is URL-decoded, so a name containing spaces or other escaped
                    // characters reaches RenameBlock in its decoded form.
                    string blockName = HttpUtility.UrlDecode(path.Substring(StringTable.GetString381().Length));
                    result = RunGuarded(() => RenameBlock(request, blockName));
                }
                else if (method == StringTable.GetString376() && path.StartsWith(StringTable.GetString383()))
                {
                    // Linetype, text style and dimension style renames work the same way: the name
                    // is decoded from the path and the new name comes from the body.
                    string linetypeName = HttpUtility.UrlDecode(path.Substring(StringTable.GetString383().Length));
                    result = RunGuarded(() => RenameLinetype(request, linetypeName));
                }
                else if (method == StringTable.GetString376() && path.StartsWith(StringTable.GetString384()))
                {
                    string styleName = HttpUtility.UrlDecode(path.Substring(StringTable.GetString384().Length));
                    result = RunGuarded(() => RenameTextStyle(request, styleName));
                }
                else if (method == StringTable.GetString376() && path.StartsWith(StringTable.GetString385()))
                {
                    string dimStyleName = HttpUtility.UrlDecode(path.Substring(StringTable.GetString385().Length));
                    result = RunGuarded(() => RenameDimStyle(request, dimStyleName));
                }
                else if (method == StringTable.Text370() && path == StringTable.GetString386())
                    result = RunGuarded(() => ReplaceText(request));
                else if (method == StringTable.GetString375() && path == StringTable.GetString380())
                    result = RunGuarded(() => DeleteEntities(request));
                else if (method == StringTable.Text370() && path == StringTable.GetString387())
                    result = RunGuarded(() => DrawBatch(request));
                else if (method == StringTable.Text370() && path == StringTable.GetString388())
                    result = RunGuarded(() => Purge(request));
                else if (method == StringTable.Text370() && path == StringTable.GetString389())
                    result = RunGuarded(() => TransformEntities(request));
                else if (method == StringTable.GetString376() && path == StringTable.GetString390())
                    result = RunGuarded(() => UpdateLayoutBlockAttributes(request));
                else if (method == StringTable.GetString376() && path.StartsWith(StringTable.GetString391()))
                {
                    // The viewport handle is URL-decoded from the rest of the path. All settings
                    // come from the body, which UpdateViewport reads inside the guarded callback.
                    string viewportHandle = HttpUtility.UrlDecode(path.Substring(StringTable.GetString391().Length));
                    result = RunGuarded(() => UpdateViewport(request, viewportHandle));
                }
                else if (method == StringTable.Text370() && path == StringTable.GetString392())
                    result = RunGuarded(() => ManageLayout(request), true, true);
                else if (method == StringTable.Text370() && path == StringTable.GetString393())
                    result = RunGuarded(() => ApplyXrefAction(request), true, true);
                else if (method == StringTable.Text370() && path == StringTable.GetString394())
                    result = RunGuarded(() => PublishLayouts(request), true, false);
                else if (method == StringTable.Text370() && path == StringTable.GetString395())
                    result = RunGuarded(() => PublishLayout(request), true, false);
                else if (method == StringTable.Text370() && path == StringTable.GetString396())
                {
                    // Document activation runs here, on the pool thread, and not through
                    // RunGuarded. It has no license check and no dispatcher timeout. A missing
                    // body or key gives the Text91 fallback name.
                    JObject body = ReadRequestBody(request);
                    string documentName = body?[StringTable.Text368()]?.Value<string>() ?? StringTable.Text91();
                    result = DocumentInfoProvider.ActivateDocument(documentName);
                }
                else if (method == StringTable.Text370() && path == StringTable.GetString397())
                    result = SelectEntities(request);
                else if (method == StringTable.GetString375() && path == StringTable.GetString397())
                    result = DrawingQueries.ClearSelection();
                else if (method == StringTable.Text370() && path == StringTable.GetString398())
                    result = ZoomToEntities(request);
                else if (method == StringTable.Text370() && path == StringTable.GetString399())
                {
                    // The selection, zoom and layout-lookup routes also run directly, without
                    // RunGuarded. The layout name comes from the body, not from the path.
                    JObject body = ReadRequestBody(request);
                    string layoutName = body?[StringTable.GetString400()]?.Value<string>() ?? StringTable.Text91();
                    // The branches after this one match by path alone, so any method not caught by
                    // a method-specific branch above reaches them. Numeric limits are clamped with
                    // Math.Max: a limit of 0 or -5 becomes 1, and an offset of -3 becomes 0.
                    result = DrawingQueries.GetLayoutByName(layoutName);
                }
                else if (path == StringTable.GetString401())
                    result = DrawingQueries.GetDrawingInfo(ParseBool(query[StringTable.GetString419()], true));
                else if (path == StringTable.GetString378())
                    result = DrawingQueries.GetLayers();
                else if (path == StringTable.GetString407())
                    result = DrawingQueries.GetLayouts();
                else if (path == StringTable.GetString410())
                    result = DocumentInfoProvider.ListDocuments();
                else if (path == StringTable.GetString402())
                    result = LayoutService.CollectLayouts(
                        query[StringTable.GetString420()] ?? StringTable.Text91(),
                        SplitList(query[StringTable.GetString421()]),
                        Math.Max(1, ParseInt(query[StringTable.GetString422()], 60)));
                else if (path == StringTable.GetString411())
                    result = XrefService.ListXrefs();
                else if (path == StringTable.GetString403())
                    result = EntityReports.SummarizeEntities(
                        query[StringTable.Text231()] ?? StringTable.Text91(),
                        query[StringTable.Text226()] ?? StringTable.Text91(),
                        query[StringTable.GetString420()] ?? StringTable.Text91(),
                        IsTrue(query[StringTable.GetString423()]));
                else if (path == StringTable.GetString412())
                    result = EntityReports.GetTopEntities(
                        query[StringTable.Text231()] ?? StringTable.Text91(),
                        query[StringTable.Text226()] ?? StringTable.Text91(),
                        ParseDouble(query[StringTable.GetString424()], 0d),
                        Math.Max(1, ParseInt(query[StringTable.GetString425()], 50)),
                        ParseBool(query[StringTable.GetString426()], true));
                else if (path == StringTable.GetString408())
                    result = EntityReports.ReportEntityExtents(
                        SplitList(query[StringTable.GetString427()]),
                        query[StringTable.Text231()] ?? StringTable.Text91(),
                        query[StringTable.Text226()] ?? StringTable.Text91(),
                        query[StringTable.GetString420()] ?? StringTable.Text91(),
                        query[StringTable.GetString428()] ?? StringTable.Text91(),
                        Math.Max(1, ParseInt(query[StringTable.GetString425()], 1000)),
                        IsTrue(query[StringTable.GetString429()]));
                else if (path == StringTable.GetString413())
                    result = EntityReports.MeasureDistance(
                        query[StringTable.GetString430()] ?? StringTable.Text91(),
                        query[StringTable.GetString431()] ?? StringTable.Text91(),
                        ParseDoubles(query[StringTable.GetString432()]),
                        ParseDoubles(query[StringTable.GetString433()]));
                else if (path == StringTable.GetString414())
                    result = DrawingQueries.GetLayerTypeCounts();
                else if (path == StringTable.GetString415())
                    result = DrawingQueries.GetLinetypes();
                else if (path == StringTable.GetString417())
                    result = DrawingQueries.GetTextStyles();
                else if (path == StringTable.GetString416())
                    result = DrawingQueries.GetDimStyles();
                else if (path == StringTable.GetString404())
                    result = DrawingQueries.GetBlockDefinitions(ParseBool(query[StringTable.GetString434()], true));
                else if (path == StringTable.GetString405())
                    result = DrawingQueries.GetDrawingStatistics();
                else if (path == StringTable.GetString409())
                    result = DrawingQueries.CountEntityTypes(ParseBool(query[StringTable.GetString435()], false));
                else if (path == StringTable.GetString418())
                    result = DrawingQueries.GetEntitySummary(
                        query[StringTable.GetString436()] ?? StringTable.Text91(),
                        query[StringTable.GetString437()] ?? StringTable.Text91(),
                        query[StringTable.GetString438()] ?? StringTable.Text91());
                else if (path == StringTable.Text371())
                    result = DrawingQueries.GetEntities(
                        query[StringTable.Text231()] ?? StringTable.Text91(),
                        query[StringTable.Text226()] ?? StringTable.Text91(),
                        query[StringTable.GetString428()] ?? StringTable.Text91(),
                        query[StringTable.GetString420()] ?? StringTable.Text91(),
                        Math.Max(1, ParseInt(query[StringTable.GetString425()], 50)),
                        Math.Max(0, ParseInt(query[StringTable.Text146()], 0)),
                        query[StringTable.GetString439()] ?? StringTable.Text91(),
                        IsTrue(query[StringTable.GetString440()]),
                        ParseBool(query[StringTable.GetString441()], false));
                else if (path == StringTable.GetString406())
                    result = DrawingQueries.CountMatchingEntities(
                        query[StringTable.Text231()] ?? StringTable.Text91(),
                        query[StringTable.Text226()] ?? StringTable.Text91(),
                        query[StringTable.GetString428()] ?? StringTable.Text91(),
                        query[StringTable.GetString420()] ?? StringTable.Text91());
                else if (path.StartsWith(StringTable.Text373()) && path.EndsWith(StringTable.GetString377()))
                    result = DrawingQueries.GetBlockAttributesByHandle(
                        HttpUtility.UrlDecode(StripAffixes(path, StringTable.Text373(), StringTable.GetString377())));
                else if (path.StartsWith(StringTable.Text373()))
                    result = DrawingQueries.GetEntityByHandle(path.Substring(StringTable.Text373().Length));
                else if (path.StartsWith(StringTable.GetString381()) && path.EndsWith(StringTable.GetString382()))
                    result = DrawingQueries.GetBlockAttributes(
                        HttpUtility.UrlDecode(StripAffixes(path, StringTable.GetString381(), StringTable.GetString382())));
                else
                    result = new ValueHolder<string>(StringTable.GetString442() + method + StringTable.Text338() + path);

                // A result that IsErrorResult reports as carrying the error key is answered with
                // 404, and every other result with 200. This covers handler validation messages as
                // well as missing drawing items.
                WriteResponse(response, IsErrorResult(result) ? 404 : 200, result);
            }
            catch (PathValidationException ex)
            {
                // ReadRequestBody throws this type when a body is over MaxRequestBodyBytes, so on
                // routes that read the body on this thread an oversized body is answered with 413.
                WriteResponse(response, 413, new ValueHolder<string>(ex.Message));
            }
            catch (InvalidOperationException ex)
            {
                // An InvalidOperationException reaching this point is reported as 404 with its
                // message, not as a server error.
                WriteResponse(response, 404, new ValueHolder<string>(ex.Message));
            }
            catch (Exception ex)
            {
                // Any other exception is logged with its stack and answered with 500. This
                // includes an ArgumentOutOfRangeException from StripAffixes when a path is shorter
                // than its prefix and suffix together.
                DiagnosticLog.LogError(StringTable.GetString443(), ex);
                WriteResponse(response, 500, new ValueHolder<string>(ex.Message));
            }
            finally
            {
                // Clearing here also covers the early gate returns and every catch, so no captured
                // scope is left behind for the next request served on this pool thread.
                DocumentScope.Clear();
            }
        }

        /// <summary>
        /// A non-null result from CheckLicense replaces the callback's result, and the callback
        /// never runs. The last two arguments are passed through unchanged. The publish routes pass
        /// false for runCommand.
        /// </summary>
        private static object RunGuarded(Func<object> callback, bool exclusive = false, bool runCommand = true)
        {
            // Because of the null-coalescing operator, RunOnDocument is called only when
            // CheckLicense returns null. With a license problem, nothing is marshalled to the
            // dispatcher.
            return CheckLicense() ?? RunOnDocument(callback, exclusive, runCommand);
        }

        /// <summary>
        /// Refuses to run when a document was requested and it is not the active one, and returns a
        /// message built around that document's file name. It also refuses when the dispatcher is
        /// unavailable. Otherwise it waits on CommandDispatcher and returns either the callback's
        /// result or a timeout message.
        /// </summary>
        private static object RunOnDocument(Func<object> callback, bool exclusive, bool runCommand)
        {
            // The callback is wrapped so the dispatcher invokes state.Run. The captured scope is
            // stored on the same object before the call.
            var state = new CallbackState { Callback = callback };
            var document = DocumentResolver.Current;
            // A null document means none was requested, so the call continues against the current
            // one.
            if (document != null && !DocumentResolver.IsActiveDocument(document))
                return new ValueHolder<string>(
                    StringTable.Text196() + Path.GetFileName(document.Name) + StringTable.GetString444());

            // The scope is captured after the document check but before the availability check, so
            // a refused call never captures one.
            state.Session = DocumentScope.Capture();
            if (!CommandDispatcher.Available)
                return new ValueHolder<string>(StringTable.GetString445());

            // runCommand and the two fixed limits, 8000 and 600000, are passed straight to
            // InvokeWithTimeout. When completed is false, the callback's result is discarded and a
            // fixed message is returned in its place.
            var (completed, result) = CommandDispatcher.InvokeWithTimeout(state.Run, runCommand, 8000, 600000);
            return completed ? result : new ValueHolder<string>(StringTable.GetString446());
        }

        // ============================================================
        // Dibujo
        // ============================================================

        private static object Draw(HttpListenerRequest request)
        {
            JObject body = ReadRequestBody(request);
            if (body == null)
                return new ValueHolder<string>(StringTable.GetString447());
            return DrawEntity(body);
        }

        /// <summary>
        /// Draws one entity from a JSON spec and is shared by the single-draw route and DrawBatch.
        /// The type is lower-cased and compared with the table names in order. Each branch reads
        /// only its own keys and supplies a default for each missing number.
        /// </summary>
        private static object DrawEntity(JObject spec)
        {
            string type = spec[StringTable.GetString448()]?.Value<string>()?.ToLowerInvariant() ?? StringTable.Text91();
            string layer = spec[StringTable.Text231()]?.Value<string>() ?? StringTable.Text91();
            // A missing color, or an explicit JSON null, becomes -1, and that value is passed
            // unchanged to every DrawingTools call below.
            int color = spec[StringTable.GetString449()]?.Value<int?>() ?? -1;
            if (string.IsNullOrEmpty(type))
                return new ValueHolder<string>(StringTable.GetString450());

            if (type == StringTable.Text111())
                return DrawingTools.AddLine(
                    spec[StringTable.GetString454()]?.Value<double>() ?? 0d,
                    spec[StringTable.GetString455()]?.Value<double>() ?? 0d,
                    spec[StringTable.GetString456()]?.Value<double>() ?? 0d,
                    spec[StringTable.GetString457()]?.Value<double>() ?? 0d,
                    layer, color);
            // For circles and arcs, a missing radius defaults to 1, not 0, so a spec with only a
            // center still draws a visible shape.
            if (type == StringTable.Text112())
                return DrawingTools.AddCircle(
                    spec[StringTable.GetString458()]?.Value<double>() ?? 0d,
                    spec[StringTable.GetString459()]?.Value<double>() ?? 0d,
                    spec[StringTable.GetString460()]?.Value<double>() ?? 1d,
                    layer, color);
            // A missing start angle gives 0 and a missing end angle gives 180, so an arc spec with
            // no angles draws the span from 0 to 180.
            if (type == StringTable.Text113())
                return DrawingTools.AddArc(
                    spec[StringTable.GetString458()]?.Value<double>() ?? 0d,
                    spec[StringTable.GetString459()]?.Value<double>() ?? 0d,
                    spec[StringTable.GetString460()]?.Value<double>() ?? 1d,
                    spec[StringTable.GetString461()]?.Value<double>() ?? 0d,
                    spec[StringTable.GetString462()]?.Value<double>() ?? 180d,
                    layer, color);
            // The text content is read from the key named by the same table entry that names this
            // type. Height defaults to 2.5 and rotation to 0.
            if (type == StringTable.Text114())
                return DrawingTools.AddText(
                    spec[StringTable.GetString463()]?.Value<double>() ?? 0d,
                    spec[StringTable.GetString464()]?.Value<double>() ?? 0d,
                    spec[StringTable.Text114()]?.Value<string>() ?? StringTable.Text91(),
                    spec[StringTable.GetString465()]?.Value<double>() ?? 2.5,
                    spec[StringTable.GetString466()]?.Value<double>() ?? 0d,
                    layer, color);
            // MText takes the same text and height keys as single-line text, but reads a width key
            // where text reads rotation.
            if (type == StringTable.Text115())
                return DrawingTools.AddMText(
                    spec[StringTable.GetString463()]?.Value<double>() ?? 0d,
                    spec[StringTable.GetString464()]?.Value<double>() ?? 0d,
                    spec[StringTable.Text114()]?.Value<string>() ?? StringTable.Text91(),
                    spec[StringTable.GetString465()]?.Value<double>() ?? 2.5,
                    spec[StringTable.GetString467()]?.Value<double>() ?? 0d,
                    layer, color);
            // Points are read as a list of coordinate arrays. A missing list becomes an empty
            // list, not null, and the closed flag defaults to false.
            if (type == StringTable.Text116())
                return DrawingTools.AddPolyline(
                    spec[StringTable.GetString468()]?.ToObject<List<double[]>>() ?? new List<double[]>(),
                    spec[StringTable.GetString469()]?.Value<bool>() ?? false,
                    layer, color);
            // The hatch uses the same point-list key as the polyline. The pattern falls back to
            // the Text97 entry, the scale to 1 and the angle to 0.
            if (type == StringTable.GetString451())
                return DrawingTools.AddHatch(
                    spec[StringTable.GetString468()]?.ToObject<List<double[]>>() ?? new List<double[]>(),
                    spec[StringTable.GetString470()]?.Value<string>() ?? StringTable.Text97(),
                    spec[StringTable.GetString471()]?.Value<double>() ?? 1d,
                    spec[StringTable.GetString472()]?.Value<double>() ?? 0d,
                    layer, color);
            // Block insertion passes the block name, insertion point, a scale that defaults to 1,
            // rotation, and attribute values. ToStringDictionary gives null for those values when
            // the key is absent or is not an object.
            if (type == StringTable.Text232())
                return DrawingTools.InsertBlock(
                    spec[StringTable.GetString420()]?.Value<string>() ?? StringTable.Text91(),
                    spec[StringTable.GetString463()]?.Value<double>() ?? 0d,
                    spec[StringTable.GetString464()]?.Value<double>() ?? 0d,
                    spec[StringTable.Text144()]?.Value<double>() ?? 1d,
                    spec[StringTable.GetString466()]?.Value<double>() ?? 0d,
                    layer, color,
                    ToStringDictionary(spec[StringTable.GetString473()]));
            // For both dimension types, the dimension line point comes from the first two elements
            // of one array, and each missing element gives 0.
            if (type == StringTable.GetString452())
                return DrawingTools.AddAlignedDimension(
                    spec[StringTable.GetString454()]?.Value<double>() ?? 0d,
                    spec[StringTable.GetString455()]?.Value<double>() ?? 0d,
                    spec[StringTable.GetString456()]?.Value<double>() ?? 0d,
                    spec[StringTable.GetString457()]?.Value<double>() ?? 0d,
                    spec[StringTable.GetString474()]?[0]?.Value<double>() ?? 0d,
                    spec[StringTable.GetString474()]?[1]?.Value<double>() ?? 0d,
                    layer, color);
            if (type == StringTable.GetString453())
                return DrawingTools.AddRotatedDimension(
                    spec[StringTable.GetString454()]?.Value<double>() ?? 0d,
                    spec[StringTable.GetString455()]?.Value<double>() ?? 0d,
                    spec[StringTable.GetString456()]?.Value<double>() ?? 0d,
                    spec[StringTable.GetString457()]?.Value<double>() ?? 0d,
                    spec[StringTable.GetString474()]?[0]?.Value<double>() ?? 0d,
                    spec[StringTable.GetString474()]?[1]?.Value<double>() ?? 0d,
                    spec[StringTable.GetString466()]?.Value<double>() ?? 0d,
                    layer, color);

            // An unrecognized type is reported as an error result that includes the requested type
            // name. DrawBatch sorts that result into its failed list.
            return new ValueHolder<string>(StringTable.GetString475() + type + StringTable.GetString476());
        }

        /// <summary>
        /// Requires a non-blank name. The base point fills each component on its own, so [5] gives
        /// (5, 0) and a missing point gives (0, 0). Entity and attribute lists are parsed
        /// leniently, and items that are not objects are skipped.
        /// </summary>
        private static object CreateBlockDefinition(HttpListenerRequest request)
        {
            JObject body = ReadRequestBody(request);
            if (body == null)
                return new ValueHolder<string>(StringTable.GetString447());

            string name = body[StringTable.GetString420()]?.Value<string>() ?? StringTable.Text91();
            if (string.IsNullOrWhiteSpace(name))
                return new ValueHolder<string>(StringTable.Text98());

            double[] basePoint = body[StringTable.GetString477()]?.ToObject<double[]>();
            double baseX = basePoint != null && basePoint.Length != 0 ? basePoint[0] : 0d;
            double baseY = basePoint != null && basePoint.Length > 1 ? basePoint[1] : 0d;
            List<RenderSettings> entities = ParseEntitySpecs(body[StringTable.GetString478()]);
            List<TextSettings> attributes = ParseAttributeSpecs(body[StringTable.GetString479()]);
            return DrawingTools.CreateBlock(name, entities, attributes, baseX, baseY);
        }

        /// <summary>
        /// Returns null when the token is missing or is not an object, so callers can tell "not
        /// given" from "empty". Each value goes through Value&lt;string&gt;, and a JSON null
        /// becomes the Text91 fallback.
        /// </summary>
        private static Dictionary<string, string> ToStringDictionary(JToken token)
        {
            if (!(token is JObject values))
                return null;

            var dictionary = new Dictionary<string, string>();
            foreach (JProperty property in values.Properties())
                dictionary[property.Name] = property.Value?.Value<string>() ?? StringTable.Text91();
            return dictionary;
        }

        /// <summary>
        /// Turns each object in the array into one RenderSettings and silently skips any other
        /// item. Unlike DrawEntity, a missing radius defaults to 0, and missing points stay null
        /// rather than becoming an empty list.
        /// </summary>
        private static List<RenderSettings> ParseEntitySpecs(JToken token)
        {
            var specs = new List<RenderSettings>();
            if (!(token is JArray items))
                return specs;

            foreach (JToken item in items)
            {
                if (!(item is JObject spec))
                    continue;

                specs.Add(new RenderSettings
                {
                    EntityType = spec[StringTable.GetString448()]?.Value<string>() ?? StringTable.Text91(),
                    X1 = spec[StringTable.GetString454()]?.Value<double>() ?? 0d,
                    Y1 = spec[StringTable.GetString455()]?.Value<double>() ?? 0d,
                    X2 = spec[StringTable.GetString456()]?.Value<double>() ?? 0d,
                    Y2 = spec[StringTable.GetString457()]?.Value<double>() ?? 0d,
                    CenterX = spec[StringTable.GetString458()]?.Value<double>() ?? 0d,
                    CenterY = spec[StringTable.GetString459()]?.Value<double>() ?? 0d,
                    Radius = spec[StringTable.GetString460()]?.Value<double>() ?? 0d,
                    StartAngle = spec[StringTable.GetString461()]?.Value<double>() ?? 0d,
                    EndAngle = spec[StringTable.GetString462()]?.Value<double>() ?? 180d,
                    X = spec[StringTable.GetString463()]?.Value<double>() ?? 0d,
                    Y = spec[StringTable.GetString464()]?.Value<double>() ?? 0d,
                    Text = spec[StringTable.Text114()]?.Value<string>() ?? StringTable.Text91(),
                    TextHeight = spec[StringTable.GetString465()]?.Value<double>() ?? 2.5,
                    Rotation = spec[StringTable.GetString466()]?.Value<double>() ?? 0d,
                    TextWidth = spec[StringTable.GetString467()]?.Value<double>() ?? 0d,
                    Points = spec[StringTable.GetString468()]?.ToObject<List<double[]>>(),
                    Closed = spec[StringTable.GetString469()]?.Value<bool>() ?? false
                });
            }
            return specs;
        }

        /// <summary>
        /// Builds one TextSettings per object item and skips any other item. Height defaults to
        /// 2.5, and both the invisible and constant flags default to false.
        /// </summary>
        private static List<TextSettings> ParseAttributeSpecs(JToken token)
        {
            var specs = new List<TextSettings>();
            if (!(token is JArray items))
                return specs;

            foreach (JToken item in items)
            {
                if (!(item is JObject spec))
                    continue;

                specs.Add(new TextSettings
                {
                    Tag = spec[StringTable.GetString480()]?.Value<string>() ?? StringTable.Text91(),
                    Prompt = spec[StringTable.GetString481()]?.Value<string>() ?? StringTable.Text91(),
                    DefaultValue = spec[StringTable.GetString482()]?.Value<string>() ?? StringTable.Text91(),
                    X = spec[StringTable.GetString463()]?.Value<double>() ?? 0d,
                    Y = spec[StringTable.GetString464()]?.Value<double>() ?? 0d,
                    Height = spec[StringTable.GetString465()]?.Value<double>() ?? 2.5,
                    Invisible = spec[StringTable.GetString483()]?.Value<bool>() ?? false,
                    Constant = spec[StringTable.GetString484()]?.Value<bool>() ?? false
                });
            }
            return specs;
        }

        // ============================================================
        // Edición
        // ============================================================

        private static object ModifyEntity(HttpListenerRequest request, string handle)
        {
            JObject body = ReadRequestBody(request);
            if (body == null)
                return new ValueHolder<string>(StringTable.GetString447());

            return DrawingTools.ModifyEntity(
                handle,
                body[StringTable.Text231()]?.Value<string>(),
                body[StringTable.Text114()]?.Value<string>(),
                body[StringTable.GetString449()]?.Value<int?>(),
                body[StringTable.Text235()]?.Value<string>(),
                body[StringTable.GetString485()]?.Value<int?>(),
                body[StringTable.GetString486()]?.Value<double?>(),
                body[StringTable.GetString487()]?.Value<double?>(),
                body[StringTable.GetString466()]?.Value<double?>(),
                body[StringTable.Text144()]?.Value<double?>(),
                body[StringTable.Text236()]?.Value<string>());
        }

        private static object TransformEntities(HttpListenerRequest request)
        {
            JObject body = ReadRequestBody(request);
            if (body == null)
                return new ValueHolder<string>(StringTable.GetString447());

            // A missing handle list becomes an empty array. Count and factor default to 1, so an
            // operation with no count or factor gives one copy at scale 1.
            string[] handles = body[StringTable.GetString427()]?.ToObject<string[]>() ?? Array.Empty<string>();
            double[] mirrorLine = body[StringTable.GetString488()]?.ToObject<double[]>();
            double[] basePoint = body[StringTable.GetString477()]?.ToObject<double[]>();
            double[] sidePoint = body[StringTable.GetString489()]?.ToObject<double[]>();

            // The mirror line needs four or more numbers, otherwise all four of its values become 0.
            // The side point needs two or more, otherwise both stay null. The base point fills
            // components independently, so [5] gives 5 and 0.
            var settings = new StyleSettings
            {
                Operation = body[StringTable.GetString490()]?.Value<string>() ?? StringTable.Text91(),
                DeltaX = body[StringTable.GetString491()]?.Value<double>() ?? 0d,
                DeltaY = body[StringTable.GetString492()]?.Value<double>() ?? 0d,
                DeltaZ = body[StringTable.GetString493()]?.Value<double>() ?? 0d,
                Count = body[StringTable.GetString494()]?.Value<int>() ?? 1,
                Angle = body[StringTable.GetString495()]?.Value<double>() ?? 0d,
                BaseX = basePoint != null && basePoint.Length != 0 ? basePoint[0] : 0d,
                BaseY = basePoint != null && basePoint.Length > 1 ? basePoint[1] : 0d,
                Factor = body[StringTable.GetString496()]?.Value<double>() ?? 1d,
                MirrorX1 = mirrorLine != null && mirrorLine.Length > 3 ? mirrorLine[0] : 0d,
                MirrorY1 = mirrorLine != null && mirrorLine.Length > 3 ? mirrorLine[1] : 0d,
                MirrorX2 = mirrorLine != null && mirrorLine.Length > 3 ? mirrorLine[2] : 0d,
                MirrorY2 = mirrorLine != null && mirrorLine.Length > 3 ? mirrorLine[3] : 0d,
                MirrorInPlace = body[StringTable.GetString497()]?.Value<bool>() ?? false,
                OffsetDistance = body[StringTable.GetString498()]?.Value<double>() ?? 0d,
                SideX = sidePoint != null && sidePoint.Length > 1 ? sidePoint[0] : (double?)null,
                SideY = sidePoint != null && sidePoint.Length > 1 ? sidePoint[1] : (double?)null
            };
            return DrawingTools.TransformEntities(handles, settings);
        }

        /// <summary>
        /// Shared attribute values apply to every layout named, and the per-layout objects add or
        /// replace values keyed by layout name. An override that is not an object becomes an empty
        /// dictionary for that layout.
        /// </summary>
        private static object UpdateLayoutBlockAttributes(HttpListenerRequest request)
        {
            JObject body = ReadRequestBody(request);
            if (body == null)
                return new ValueHolder<string>(StringTable.GetString447());

            var attributes = ToStringDictionary(body[StringTable.GetString473()]) ?? new Dictionary<string, string>();
            var perLayout = new Dictionary<string, Dictionary<string, string>>();
            if (body[StringTable.GetString499()] is JObject overrides)
            {
                foreach (JProperty property in overrides.Properties())
                    perLayout[property.Name] = ToStringDictionary(property.Value) ?? new Dictionary<string, string>();
            }

            string blockName = body[StringTable.GetString420()]?.Value<string>() ?? StringTable.Text91();
            string[] layouts = body[StringTable.GetString500()]?.ToObject<string[]>() ?? Array.Empty<string>();
            // Dry run defaults to true, so the service is asked to change attributes only when the
            // body sends false explicitly.
            bool dryRun = body[StringTable.GetString501()]?.Value<bool?>() ?? true;
            return LayoutService.UpdateBlockAttributes(blockName, attributes, perLayout, layouts, dryRun);
        }

        private static object UpdateViewport(HttpListenerRequest request, string viewportHandle)
        {
            JObject body = ReadRequestBody(request);
            if (body == null)
                return new ValueHolder<string>(StringTable.GetString447());

            // The center and the view center each need two or more numbers. Otherwise both of
            // their fields stay null.
            double[] center = body[StringTable.GetString502()]?.ToObject<double[]>();
            double[] viewCenter = body[StringTable.GetString503()]?.ToObject<double[]>();

            // Every field is nullable, so only the settings present in the body are passed. Freeze
            // and thaw lists stay null when absent.
            var options = new OptionalSettings
            {
                ScaleDenominator = body[StringTable.GetString504()]?.Value<double?>(),
                Scale = body[StringTable.GetString505()]?.Value<double?>(),
                Locked = body[StringTable.GetString506()]?.Value<bool?>(),
                On = body[StringTable.GetString507()]?.Value<bool?>(),
                CenterX = center != null && center.Length > 1 ? center[0] : (double?)null,
                CenterY = center != null && center.Length > 1 ? center[1] : (double?)null,
                Width = body[StringTable.GetString467()]?.Value<double?>(),
                Height = body[StringTable.GetString465()]?.Value<double?>(),
                ViewCenterX = viewCenter != null && viewCenter.Length > 1 ? viewCenter[0] : (double?)null,
                ViewCenterY = viewCenter != null && viewCenter.Length > 1 ? viewCenter[1] : (double?)null,
                FreezeLayers = body[StringTable.GetString508()]?.ToObject<string[]>(),
                ThawLayers = body[StringTable.GetString509()]?.ToObject<string[]>()
            };
            return LayoutService.UpdateViewport(viewportHandle, options);
        }

        /// <summary>
        /// The four names come from the body with the Text91 fallback. Dry run defaults to true, as
        /// it does for other routes that change the drawing structure.
        /// </summary>
        private static object ManageLayout(HttpListenerRequest request)
        {
            JObject body = ReadRequestBody(request);
            if (body == null)
                return new ValueHolder<string>(StringTable.GetString447());

            return LayoutService.ManageLayout(
                body[StringTable.GetString510()]?.Value<string>() ?? StringTable.Text91(),
                body[StringTable.GetString511()]?.Value<string>() ?? StringTable.Text91(),
                body[StringTable.GetString512()]?.Value<string>() ?? StringTable.Text91(),
                body[StringTable.GetString513()]?.Value<string>() ?? StringTable.Text91(),
                body[StringTable.GetString501()]?.Value<bool?>() ?? true);
        }

        /// <summary>
        /// The xref action takes an action, a name and a third string, each with the Text91
        /// fallback, plus a dry-run flag that defaults to true.
        /// </summary>
        private static object ApplyXrefAction(HttpListenerRequest request)
        {
            JObject body = ReadRequestBody(request);
            if (body == null)
                return new ValueHolder<string>(StringTable.GetString447());

            return XrefService.ApplyXrefAction(
                body[StringTable.GetString511()]?.Value<string>() ?? StringTable.Text91(),
                body[StringTable.GetString510()]?.Value<string>() ?? StringTable.Text91(),
                body[StringTable.GetString514()]?.Value<string>() ?? StringTable.Text91(),
                body[StringTable.GetString501()]?.Value<bool?>() ?? true);
        }

        /// <summary>
        /// A missing layout list becomes an empty array. A missing plot area falls back to the
        /// table default shared with PublishLayout.
        /// </summary>
        private static object PublishLayouts(HttpListenerRequest request)
        {
            JObject body = ReadRequestBody(request);
            if (body == null)
                return new ValueHolder<string>(StringTable.GetString447());

            string[] layouts = body[StringTable.GetString500()]?.ToObject<string[]>() ?? Array.Empty<string>();
            string outputPath = body[StringTable.GetString515()]?.Value<string>() ?? StringTable.Text91();
            string plotArea = body[StringTable.GetString516()]?.Value<string>() ?? StringTable.GetString517();
            return PdfPublisher.PublishLayouts(layouts, outputPath, plotArea);
        }

        private static object PublishLayout(HttpListenerRequest request)
        {
            JObject body = ReadRequestBody(request);
            if (body == null)
                return new ValueHolder<string>(StringTable.GetString447());

            string layoutName = body[StringTable.GetString400()]?.Value<string>() ?? StringTable.Text91();
            string outputPath = body[StringTable.GetString515()]?.Value<string>() ?? StringTable.Text91();
            // A missing width defaults to 1600.
            int width = body[StringTable.GetString518()]?.Value<int>() ?? 1600;
            string plotArea = body[StringTable.GetString516()]?.Value<string>() ?? StringTable.GetString517();
            return PdfPublisher.PublishLayout(layoutName, outputPath, width, plotArea);
        }

        /// <summary>
        /// The attribute values must be a JSON object, otherwise an error is returned. Keys are
        /// compared without regard to case, so "Tag" and "TAG" fall into one entry and the later
        /// one wins. A JSON null becomes the Text91 fallback, and any other token uses its ToString
        /// text, so 12 becomes "12".
        /// </summary>
        private static object UpdateBlockAttributes(HttpListenerRequest request, string handle)
        {
            JObject body = ReadRequestBody(request);
            if (body == null)
                return new ValueHolder<string>(StringTable.GetString447());

            if (!(body[StringTable.GetString473()] is JObject values))
                return new ValueHolder<string>(StringTable.GetString519());

            var attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (JProperty property in values.Properties())
            {
                JToken value = property.Value;
                attributes[property.Name] = value == null || value.Type == JTokenType.Null
                    ? StringTable.Text91()
                    : value.ToString();
            }
            return DrawingTools.UpdateBlockAttributes(handle, attributes);
        }

        /// <summary>
        /// A missing delta defaults to 0, so a body with only an X delta moves the entity along X
        /// alone.
        /// </summary>
        private static object MoveEntity(HttpListenerRequest request, string handle)
        {
            JObject body = ReadRequestBody(request);
            if (body == null)
                return new ValueHolder<string>(StringTable.GetString447());

            return DrawingTools.MoveEntity(
                handle,
                body[StringTable.GetString491()]?.Value<double>() ?? 0d,
                body[StringTable.GetString492()]?.Value<double>() ?? 0d,
                body[StringTable.GetString493()]?.Value<double>() ?? 0d);
        }

        // ============================================================
        // Selección
        // ============================================================

        private static object SelectEntities(HttpListenerRequest request)
        {
            JObject body = ReadRequestBody(request);
            if (body == null)
                return new ValueHolder<string>(StringTable.GetString521());

            string[] handles = body[StringTable.GetString427()]?.ToObject<string[]>() ?? Array.Empty<string>();
            string layer = body[StringTable.Text231()]?.Value<string>() ?? StringTable.Text91();
            string entityType = body[StringTable.Text226()]?.Value<string>() ?? StringTable.Text91();
            string blockName = body[StringTable.GetString420()]?.Value<string>() ?? StringTable.Text91();
            string textContains = body[StringTable.GetString428()]?.Value<string>() ?? StringTable.Text91();
            int limit = body[StringTable.GetString425()]?.Value<int>() ?? 1000;
            return DrawingQueries.SelectEntities(handles, layer, entityType, blockName, textContains, limit);
        }

        /// <summary>
        /// A missing body is replaced by an empty object, so the route works with no body. Padding
        /// then defaults to 0.1 and selection to true.
        /// </summary>
        private static object ZoomToEntities(HttpListenerRequest request)
        {
            JObject body = ReadRequestBody(request) ?? new JObject();
            string[] handles = body[StringTable.GetString427()]?.ToObject<string[]>() ?? Array.Empty<string>();
            string layer = body[StringTable.Text231()]?.Value<string>() ?? StringTable.Text91();
            string entityType = body[StringTable.Text226()]?.Value<string>() ?? StringTable.Text91();
            string blockName = body[StringTable.GetString420()]?.Value<string>() ?? StringTable.Text91();
            string textContains = body[StringTable.GetString428()]?.Value<string>() ?? StringTable.Text91();
            int limit = body[StringTable.GetString425()]?.Value<int>() ?? 1000;
            double paddingFactor = body[StringTable.GetString522()]?.Value<double>() ?? 0.1;
            bool selectEntities = body[StringTable.GetString523()]?.Value<bool>() ?? true;
            return DrawingQueries.ZoomToEntities(handles, layer, entityType, blockName, textContains, limit, paddingFactor, selectEntities);
        }

        // ============================================================
        // Capas, estilos y nombres
        // ============================================================

        private static object CreateLayer(HttpListenerRequest request)
        {
            JObject body = ReadRequestBody(request);
            if (body == null)
                return new ValueHolder<string>(StringTable.GetString447());

            string name = body[StringTable.GetString511()]?.Value<string>() ?? StringTable.Text91();
            if (string.IsNullOrWhiteSpace(name))
                return new ValueHolder<string>(StringTable.Text167());

            return DrawingTools.CreateLayer(
                name,
                body[StringTable.GetString449()]?.Value<int>() ?? -1,
                body[StringTable.Text235()]?.Value<string>() ?? StringTable.Text91(),
                body[StringTable.GetString485()]?.Value<int?>(),
                body[StringTable.GetString524()]?.Value<bool?>(),
                body[StringTable.Text191()]?.Value<string>() ?? StringTable.Text91());
        }

        /// <summary>
        /// The new name is read from the same key the rename routes use. Every other property is
        /// nullable, so only the supplied ones reach ModifyLayer.
        /// </summary>
        private static object UpdateLayer(HttpListenerRequest request, string layerName)
        {
            JObject body = ReadRequestBody(request);
            if (body == null)
                return new ValueHolder<string>(StringTable.GetString447());

            return DrawingTools.ModifyLayer(
                layerName,
                body[StringTable.GetString512()]?.Value<string>(),
                body[StringTable.GetString449()]?.Value<int?>(),
                body[StringTable.Text235()]?.Value<string>(),
                body[StringTable.GetString485()]?.Value<int?>(),
                body[StringTable.GetString525()]?.Value<bool?>(),
                body[StringTable.GetString526()]?.Value<bool?>(),
                body[StringTable.GetString527()]?.Value<bool?>(),
                body[StringTable.GetString528()]?.Value<bool?>(),
                body[StringTable.Text191()]?.Value<string>());
        }

        /// <summary>
        /// The new name falls back to Text91, and any check of the name is left to DrawingTools.
        /// </summary>
        private static object RenameBlock(HttpListenerRequest request, string blockName)
        {
            JObject body = ReadRequestBody(request);
            if (body == null)
                return new ValueHolder<string>(StringTable.GetString447());

            string newName = body[StringTable.GetString512()]?.Value<string>() ?? StringTable.Text91();
            return DrawingTools.RenameBlock(blockName, newName);
        }

        private static object RenameLinetype(HttpListenerRequest request, string linetypeName)
        {
            JObject body = ReadRequestBody(request);
            if (body == null)
                return new ValueHolder<string>(StringTable.GetString447());

            string newName = body[StringTable.GetString512()]?.Value<string>() ?? StringTable.Text91();
            return DrawingTools.RenameLinetype(linetypeName, newName);
        }

        private static object RenameTextStyle(HttpListenerRequest request, string styleName)
        {
            JObject body = ReadRequestBody(request);
            if (body == null)
                return new ValueHolder<string>(StringTable.GetString447());

            string newName = body[StringTable.GetString512()]?.Value<string>() ?? StringTable.Text91();
            return DrawingTools.RenameTextStyle(styleName, newName);
        }

        private static object RenameDimStyle(HttpListenerRequest request, string dimStyleName)
        {
            JObject body = ReadRequestBody(request);
            if (body == null)
                return new ValueHolder<string>(StringTable.GetString447());

            string newName = body[StringTable.GetString512()]?.Value<string>() ?? StringTable.Text91();
            return DrawingTools.RenameDimStyle(dimStyleName, newName);
        }

        /// <summary>
        /// Both tags come from the body with the Text91 fallback. The block name was already
        /// decoded from the path.
        /// </summary>
        private static object RenameAttribute(HttpListenerRequest request, string blockName)
        {
            JObject body = ReadRequestBody(request);
            if (body == null)
                return new ValueHolder<string>(StringTable.GetString447());

            string oldTag = body[StringTable.GetString529()]?.Value<string>() ?? StringTable.Text91();
            string newTag = body[StringTable.GetString530()]?.Value<string>() ?? StringTable.Text91();
            return DrawingTools.RenameAttribute(blockName, oldTag, newTag);
        }

        /// <summary>
        /// The limit defaults to 500 here, not the 1000 used by the other filter routes. The flag
        /// read from entry 533 defaults to false and dry run defaults to true.
        /// </summary>
        private static object ReplaceText(HttpListenerRequest request)
        {
            JObject body = ReadRequestBody(request);
            if (body == null)
                return new ValueHolder<string>(StringTable.GetString447());

            return DrawingTools.ReplaceText(
                body[StringTable.GetString531()]?.Value<string>() ?? StringTable.Text91(),
                body[StringTable.GetString532()]?.Value<string>() ?? StringTable.Text91(),
                body[StringTable.Text231()]?.Value<string>() ?? StringTable.Text91(),
                body[StringTable.Text226()]?.Value<string>() ?? StringTable.Text91(),
                body[StringTable.GetString420()]?.Value<string>() ?? StringTable.Text91(),
                body[StringTable.GetString533()]?.Value<bool>() ?? false,
                body[StringTable.GetString425()]?.Value<int>() ?? 500,
                body[StringTable.GetString501()]?.Value<bool?>() ?? true);
        }

        /// <summary>
        /// Matches entities with the same filter set used for selection and deletion. The two new
        /// values are nullable, so an absent key is passed as null.
        /// </summary>
        private static object UpdateEntities(HttpListenerRequest request)
        {
            JObject body = ReadRequestBody(request);
            if (body == null)
                return new ValueHolder<string>(StringTable.GetString447());

            string[] handles = body[StringTable.GetString427()]?.ToObject<string[]>() ?? Array.Empty<string>();
            string layer = body[StringTable.Text231()]?.Value<string>() ?? StringTable.Text91();
            string entityType = body[StringTable.Text226()]?.Value<string>() ?? StringTable.Text91();
            string blockName = body[StringTable.GetString420()]?.Value<string>() ?? StringTable.Text91();
            string textContains = body[StringTable.GetString428()]?.Value<string>() ?? StringTable.Text91();
            int limit = body[StringTable.GetString425()]?.Value<int>() ?? 1000;
            return DrawingTools.ChangeEntityProperties(
                handles, layer, entityType, blockName, textContains, limit,
                body[StringTable.GetString534()]?.Value<string>(),
                body[StringTable.GetString535()]?.Value<int?>());
        }

        /// <summary>
        /// Dry run defaults to true, so a body without that key does not ask DrawingTools for a
        /// real delete.
        /// </summary>
        private static object DeleteEntities(HttpListenerRequest request)
        {
            JObject body = ReadRequestBody(request);
            if (body == null)
                return new ValueHolder<string>(StringTable.GetString447());

            string[] handles = body[StringTable.GetString427()]?.ToObject<string[]>() ?? Array.Empty<string>();
            string layer = body[StringTable.Text231()]?.Value<string>() ?? StringTable.Text91();
            string entityType = body[StringTable.Text226()]?.Value<string>() ?? StringTable.Text91();
            string blockName = body[StringTable.GetString420()]?.Value<string>() ?? StringTable.Text91();
            string textContains = body[StringTable.GetString428()]?.Value<string>() ?? StringTable.Text91();
            int limit = body[StringTable.GetString425()]?.Value<int>() ?? 1000;
            bool dryRun = body[StringTable.GetString501()]?.Value<bool?>() ?? true;
            return DrawingTools.DeleteEntities(handles, layer, entityType, blockName, textContains, limit, dryRun);
        }

        /// <summary>
        /// Draws each item on its own, inside one guarded call, and keeps going after failures. For
        /// three items where one is not an object and one has an unknown type, the result holds one
        /// created and two failed.
        /// </summary>
        private static object DrawBatch(HttpListenerRequest request)
        {
            JObject body = ReadRequestBody(request);
            if (body == null)
                return new ValueHolder<string>(StringTable.GetString447());

            // A missing key, a value that is not an array, and an empty array all give the same
            // error.
            if (!(body[StringTable.GetString478()] is JArray items) || items.Count == 0)
                return new ValueHolder<string>(StringTable.GetString536());

            var created = new List<object>();
            var failed = new List<object>();
            foreach (JToken item in items)
            {
                if (!(item is JObject spec))
                {
                    failed.Add(new ValueHolder<string>(StringTable.GetString537()));
                    continue;
                }

                object result = DrawEntity(spec);
                if (IsErrorResult(result))
                    failed.Add(result);
                else
                    created.Add(result);
            }
            return new ImportSummary<int, List<object>, int, List<object>>(created.Count, created, failed.Count, failed);
        }

        /// <summary>
        /// A missing body is replaced by an empty object, so with no body this asks for a dry run
        /// over all four categories. The call passes layers before blocks, which is not the order
        /// they are read in.
        /// </summary>
        private static object Purge(HttpListenerRequest request)
        {
            JObject body = ReadRequestBody(request) ?? new JObject();
            bool blocks = body[StringTable.GetString538()]?.Value<bool?>() ?? true;
            bool layers = body[StringTable.GetString539()]?.Value<bool?>() ?? true;
            bool linetypes = body[StringTable.GetString540()]?.Value<bool?>() ?? true;
            bool styles = body[StringTable.GetString541()]?.Value<bool?>() ?? true;
            bool dryRun = body[StringTable.GetString501()]?.Value<bool?>() ?? true;
            return DrawingTools.PurgeItems(layers, blocks, linetypes, styles, dryRun);
        }

        // ============================================================
        // Helpers
        // ============================================================

        private static string StripAffixes(string path, string prefix, string suffix)
        {
            return path.Substring(prefix.Length, path.Length - prefix.Length - suffix.Length);
        }

        /// <summary>
        /// The request stream can be read only once, so each handler calls this at most once. A
        /// blank body, invalid JSON, or JSON that is not an object gives null. A layout named in
        /// the body replaces the one taken from the query.
        /// </summary>
        private static JObject ReadRequestBody(HttpListenerRequest request)
        {
            // ContentLength64 is -1 when no length is declared, so this early check passes and the
            // byte count in the read loop enforces the cap.
            if (request.ContentLength64 > MaxRequestBodyBytes)
                throw new PathValidationException(StringTable.GetString520());
            string input;
            using (var buffer = new MemoryStream())
            {
                var chunk = new byte[16384];
                int read;
                while ((read = request.InputStream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    // The check comes before the write, so the buffer never holds more than the
                    // cap. Reading one byte past 8388608 throws.
                    if (buffer.Length + read > MaxRequestBodyBytes)
                        throw new PathValidationException(StringTable.GetString520());
                    buffer.Write(chunk, 0, read);
                }
                input = Encoding.UTF8.GetString(buffer.ToArray());
            }
            if (string.IsNullOrWhiteSpace(input))
                return null;
            try
            {
                var o = JObject.Parse(input);
                string layout = o[StringTable.Text229()]?.Value<string>();
                // A blank layout value leaves the layout recorded from the query in place.
                if (!string.IsNullOrWhiteSpace(layout))
                    LayoutResolver.SetRequested(layout);
                return o;
            }
            catch
            {
                // Body no es JSON canónico
                return null;
            }
        }

        /// <summary>
        /// Returning null means the license allows the call. An unactivated license that needs no
        /// online check gets an upgrade prompt. One that needs an online check triggers a refresh.
        /// </summary>
        private static object CheckLicense()
        {
            if (!License.IsActivated)
            {
                if (!License.NeedsOnlineCheck)
                    return new UpgradePrompt<string, bool, string>(StringTable.GetString542(), true, StringTable.GetString543());
                return RefreshLicense();
            }
            return null;
        }

        /// <summary>
        /// The message object is returned whatever Refresh does, so the request that starts a
        /// refresh is refused. Only later requests see the refreshed state.
        /// </summary>
        private static object RefreshLicense()
        {
            License.Refresh();
            return new FeatureLicenseCheck<string, bool, bool>(
                string.Format(StringTable.GetString544(), License.OfflineGraceDays) + StringTable.GetString545(),
                true,
                true);
        }

        /// <summary>
        /// A dictionary counts as an error when it contains the error key. Any other enumerable,
        /// strings included, never counts as one. Other objects are serialized, and if that throws
        /// the result is treated as a success.
        /// </summary>
        private static bool IsErrorResult(object result)
        {
            if (result is IDictionary dictionary)
                return dictionary.Contains(StringTable.GetString546());
            if (result is IEnumerable)
                return false;
            try
            {
                return JObject.FromObject(result)[StringTable.GetString546()] != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The status must be set before the body is written. The content length is set from the
        /// UTF-8 byte count, not the character count, and closing the stream ends the response.
        /// </summary>
        private static void WriteResponse(HttpListenerResponse response, int statusCode, object payload)
        {
            response.StatusCode = statusCode;
            string json = JsonConvert.SerializeObject(payload, Formatting.None);
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.OutputStream.Close();
        }

        /// <summary>
        /// Parses with int.TryParse, so a missing, empty or invalid value such as "abc" gives the
        /// fallback.
        /// </summary>
        private static int ParseInt(string value, int fallback)
        {
            return int.TryParse(value, out int parsed) ? parsed : fallback;
        }

        /// <summary>
        /// Uses the invariant culture, so "1.5" parses, while "1,5" fails and gives the fallback.
        /// </summary>
        private static double ParseDouble(string value, double fallback)
        {
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
                ? parsed
                : fallback;
        }

        /// <summary>
        /// Splits on commas, trims each part and drops empty parts, so "a, ,b" gives ["a", "b"]. A
        /// blank input gives an empty array.
        /// </summary>
        private static string[] SplitList(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                return value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            return Array.Empty<string>();
        }

        /// <summary>
        /// All parts must parse or the whole result is null: "1,2.5" gives [1, 2.5], and both
        /// "1,,2" and "1,x" give null. A blank input also gives null.
        /// </summary>
        private static double[] ParseDoubles(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            string[] parts = value.Split(',');
            double[] values = new double[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                    return null;
            }
            return values;
        }

        /// <summary>
        /// One true string is compared without regard to case, and the other must match exactly.
        /// Null and any other value give false.
        /// </summary>
        private static bool IsTrue(string value)
        {
            return value?.Equals(StringTable.GetString547(), StringComparison.OrdinalIgnoreCase) == true ||
                   value == StringTable.GetString548();
        }

        /// <summary>
        /// Unlike IsTrue, this has three outcomes: a recognized false value, a recognized true
        /// value, or the fallback for anything else, including blank input.
        /// </summary>
        private static bool ParseBool(string value, bool fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
                return fallback;
            if (value.Equals(StringTable.GetString549(), StringComparison.OrdinalIgnoreCase) || value == StringTable.Text230())
                return false;
            if (value.Equals(StringTable.GetString547(), StringComparison.OrdinalIgnoreCase) || value == StringTable.GetString548())
                return true;
            return fallback;
        }

        private sealed partial class CallbackState
        {
            /// <summary>
            /// RunOnDocument sets this after the document check and before the dispatcher call. It
            /// stays unset when the call is refused earlier.
            /// </summary>
            public DocumentScope Session;
            public Func<object> Callback;
        }
    }
}
