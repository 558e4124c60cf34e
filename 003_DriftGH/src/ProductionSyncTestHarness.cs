using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino;

namespace DriftGH;

/// <summary>
/// Ad-hoc test hooks for the two-client / two-chunk scenarios - not part of the shipped
/// ribbon UI. Each method is callable independently via RunPythonScript so stages can be
/// inspected between calls (e.g. run AuthAndSend, then ReceiveOther, then compare).
/// </summary>
public static class ProductionSyncTestHarness
{
    /// <summary>
    /// Connect + drive the real OAuth flow: opens the system browser to GitHub's consent
    /// page, a local HttpListener catches the redirect back, and the code is POSTed to the
    /// server. Waits for a real human to click "Authorize" in that browser window. Returns
    /// when AuthSuccess/AuthError lands (or the timeout). The live session is stashed in
    /// out sessionHandle for later calls (SendScenario1Chunk, BindReceiver, ...).
    /// </summary>
    public static string ConnectAndAuthenticate(string serverUri, string userName, string docId, int timeoutSeconds, out object sessionHandle)
    {
        // The handle is assigned before any early return, so a caller gets the session even when
        // connect or auth fails and can still inspect or dispose it.
        var session = new RealtimeSession();
        sessionHandle = session;
        string? welcomeStatus = null;
        // Subscribed before ConnectAsync so a Welcome raised during the handshake is not missed;
        // its text is appended to every non-FAIL result.
        session.Welcome += w => welcomeStatus = $"welcome clientId={w.ClientId} hasSnapshot={w.HasSnapshot}";

        var connected = session.ConnectAsync(new Uri(serverUri), userName, docId, openFromGit: false);
        // The wait is on WhenAny, so a faulted connect reaches the FAIL check below instead of
        // throwing. It returns false on timeout without cancelling the task, so a late connect
        // can still complete on the abandoned session.
        if (!Task.WhenAny(connected).Wait(TimeSpan.FromSeconds(15))) { return "FAIL: ConnectAsync timed out"; }
        if (connected.IsFaulted) { return $"FAIL: ConnectAsync threw {connected.Exception?.GetBaseException()}"; }

        // Wait for the HELLO/WELCOME handshake (a separate async task) to actually
        // finish before SendAuthCodeAsync - the server's AUTH-must-be-first check rejects
        // an auth_code that arrives as op_seq 1 before the HELLO.
        System.Threading.Thread.Sleep(1000);

        // Inline browser-redirect variant of the OAuth flow: listen locally,
        // open the real GitHub consent page ourselves, capture the code off the loopback
        // redirect, and send it down the existing auth_code path with the redirect_uri.
        var state = Guid.NewGuid().ToString("N");
        var redirectUri = LocalOAuthListener.RedirectUri;
        var authorizeUrl = "https://github.com/login/oauth/authorize"
            + "?client_id=YOUR_GITHUB_OAUTH_CLIENT_ID"
            + "&scope=repo"
            + "&redirect_uri=" + Uri.EscapeDataString(redirectUri)
            + "&state=" + Uri.EscapeDataString(state);
        // UseShellExecute is required on .NET 7 to open a URL in the default browser; without it
        // Process.Start tries to run the URL as an executable.
        Process.Start(new ProcessStartInfo(authorizeUrl) { UseShellExecute = true });

        string code;
        try
        {
            var waitCts = new System.Threading.CancellationTokenSource();
            // The token is never cancelled here, so the listener's own timeout is the only thing
            // that ends the wait.
            var waitTask = LocalOAuthListener.WaitForCodeAsync(state, TimeSpan.FromSeconds(timeoutSeconds), waitCts.Token);
            // The outer wait allows 5 seconds past the listener timeout so the listener's own
            // timeout or error surfaces first; for timeoutSeconds=120 the harness gives up at 125
            // s.
            if (!waitTask.Wait(TimeSpan.FromSeconds(timeoutSeconds + 5))) { return "FAIL: WaitForCodeAsync timed out (no browser click / redirect observed)"; }
            // Result rethrows a faulted wait as AggregateException, which the catch below reduces
            // to its base exception.
            code = waitTask.Result;
        }
        catch (Exception waitEx)
        {
            return $"FAIL: OAuth redirect wait threw {waitEx.GetBaseException()}";
        }

        // Handlers are attached before the code is sent so a fast AuthSuccess or AuthError cannot
        // arrive unobserved.
        string? authStatus = null;
        session.AuthSuccess += s => authStatus = "AUTH_SUCCESS";
        session.AuthError += e => authStatus = $"AUTH_ERROR: {e?.Message}";

        var sent = session.SendAuthCodeAsync(code, redirectUri);
        if (!Task.WhenAny(sent).Wait(TimeSpan.FromSeconds(15))) { return "FAIL: SendAuthCodeAsync timed out"; }
        if (sent.IsFaulted) { return $"FAIL: SendAuthCodeAsync threw {sent.Exception?.GetBaseException()}"; }

        // Polls up to 50 x 200 ms, about 10 seconds, for the auth reply after the code has been
        // sent.
        for (var i = 0; i < 50 && authStatus == null; i++)
        {
            System.Threading.Thread.Sleep(200);
        }
        // A null status means neither event fired in the polling window; this is reported as
        // UNKNOWN, not FAIL.
        return authStatus == null ? $"UNKNOWN (no AuthSuccess/AuthError observed) - {welcomeStatus}" : $"{authStatus} - {welcomeStatus}";
    }

    /// <summary>
    /// Scenario 1: slider X, slider Y, an Addition component (X+Y), and a panel
    /// reading both sliders (X over the same wire as the addition's A). All four objects are
    /// designated into ONE chunk here.
    /// The long-lived RealtimeSession from the same ConnectAndAuthenticate call must still
    /// be passed in - reconnecting under the same client id would now trigger the server's
    /// one-live-connection-per-client-id rule and close this session.
    /// </summary>
    public static string SendScenario1Chunk(object sessionHandle)
    {
        // The handle must be the object produced by ConnectAndAuthenticate; any other type throws
        // InvalidCastException.
        var session = (RealtimeSession)sessionHandle;

        // Build the real objects, each with a fresh instance guid, plus a real
        // instance guid on each of the addition's params.
        var sliderX = NewSlider();
        var sliderY = NewSlider();
        var addition = NewAdditionComponent();
        var panel = NewPanel();
        // Input 0 and 1 are taken as the addition's A and B; the edges below depend on that order.
        var addA = addition.Params.Input[0];
        var addB = addition.Params.Input[1];

        // Order is sliders, component, panel; every edge source and target refers to a guid inside
        // this one chunk.
        var objects = new List<RtChunkObject>
        {
            ToStandaloneParamWire(sliderX),
            ToStandaloneParamWire(sliderY),
            ToComponentWire(addition),
            ToStandaloneParamWire(panel),
        };

        var edges = new List<RtChunkEdge>
        {
            new()
            {
                // Edges name param guids, not object guids: the addition's inputs are addressed by
                // their own param guid, while sliders and the panel use their object guid.
                SourceParamGuid = sliderX.InstanceGuid.ToString(),
                TargetParamGuid = addA.InstanceGuid.ToString(),
                TargetSourceIndex = 0,
            },
            new()
            {
                SourceParamGuid = sliderY.InstanceGuid.ToString(),
                TargetParamGuid = addB.InstanceGuid.ToString(),
                TargetSourceIndex = 0,
            },
            new()
            {
                SourceParamGuid = sliderY.InstanceGuid.ToString(),
                TargetParamGuid = panel.InstanceGuid.ToString(),
                TargetSourceIndex = 0,
            },
            new()
            {
                // Same wire as the addition's A input, delivered a second time to the panel.
                SourceParamGuid = sliderX.InstanceGuid.ToString(),
                TargetParamGuid = panel.InstanceGuid.ToString(),
                TargetSourceIndex = 1,
            },
        };

        // Edges are sent alongside the objects so the receiver can wire them within the same
        // chunk.
        var chunk = new RtChunkPayload { Objects = objects, Edges = edges };

        // Capture every generated guid before sending (these are what the human verifies
        // on machine B afterwards - compare against this log).
        var log = new StringBuilder();
        log.AppendLine($"sliderX={sliderX.InstanceGuid}");
        log.AppendLine($"sliderY={sliderY.InstanceGuid}");
        // The output param is logged but no edge reads it; it travels only inside the component's
        // param slots.
        log.AppendLine($"addition={addition.InstanceGuid} addA={addA.InstanceGuid} addB={addB.InstanceGuid} addOut={addition.Params.Output[0].InstanceGuid}");
        log.AppendLine($"panel={panel.InstanceGuid}");

        var sendTask = session.SendCreateChunkAsync(chunk);
        // On timeout or fault the guid log is still returned so the objects can be matched against
        // whatever partly arrived.
        if (!Task.WhenAny(sendTask).Wait(TimeSpan.FromSeconds(15))) { log.AppendLine("FAIL: SendCreateChunkAsync timed out"); return log.ToString(); }
        if (sendTask.IsFaulted) { log.AppendLine($"FAIL: {sendTask.Exception?.GetBaseException()}"); return log.ToString(); }

        log.AppendLine("OK: create_chunk sent");
        return log.ToString();
    }

    /// <summary>
    /// Scenario 2, consumer side: a panel whose input is wired to a FUTURE, not-yet-existing
    /// slider guid. sourceParamGuidOut is the slider guid the source chunk will claim later.
    /// </summary>
    public static string SendCrossChunkConsumer(object sessionHandle, out string sourceParamGuidOut, out string panelGuidOut)
    {
        var session = (RealtimeSession)sessionHandle;
        // This guid is never attached to any object here; it is a dangling edge source until
        // SendCrossChunkSource claims it.
        var sliderGuid = Guid.NewGuid();
        var panel = NewPanel();
        // Pivot is set so the panel lands apart from the slider placed at (100, 100) by the source
        // chunk.
        panel.Attributes.Pivot = new System.Drawing.PointF(400, 100);

        var objects = new List<RtChunkObject> { ToStandaloneParamWire(panel) };
        var edges = new List<RtChunkEdge>
        {
            new()
            {
                SourceParamGuid = sliderGuid.ToString(),
                TargetParamGuid = panel.InstanceGuid.ToString(),
                TargetSourceIndex = 0,
            },
        };
        var chunk = new RtChunkPayload { Objects = objects, Edges = edges };

        // Out values are assigned before sending, so they are valid even when the send times out
        // or faults.
        sourceParamGuidOut = sliderGuid.ToString();
        panelGuidOut = panel.InstanceGuid.ToString();

        var log = new StringBuilder();
        log.AppendLine($"panel={panel.InstanceGuid}");
        log.AppendLine($"futureSliderGuid(not yet sent)={sliderGuid}");

        var sendTask = session.SendCreateChunkAsync(chunk);
        if (!Task.WhenAny(sendTask).Wait(TimeSpan.FromSeconds(15))) { log.AppendLine("FAIL: SendCreateChunkAsync timed out"); return log.ToString(); }
        if (sendTask.IsFaulted) { log.AppendLine($"FAIL: {sendTask.Exception?.GetBaseException()}"); return log.ToString(); }

        log.AppendLine("OK: consumer chunk sent");
        return log.ToString();
    }

    /// <summary>
    /// Scenario 2, resolution step: sends the slider chunk claiming the guid that
    /// the earlier consumer chunk was waiting on.
    /// </summary>
    public static string SendCrossChunkSource(object sessionHandle, string sliderGuidStr)
    {
        var session = (RealtimeSession)sessionHandle;
        // Guid.Parse throws FormatException on a malformed string before anything is sent.
        var sliderGuid = Guid.Parse(sliderGuidStr);
        var slider = new GH_NumberSlider();
        // The slider takes the caller's guid instead of a fresh one, so the consumer's pending
        // edge can resolve against it.
        slider.NewInstanceGuid(sliderGuid);
        slider.CreateAttributes();
        slider.Attributes.Pivot = new System.Drawing.PointF(100, 100);

        var chunk = new RtChunkPayload
        {
            Objects = new List<RtChunkObject> { ToStandaloneParamWire(slider) },
            Edges = new List<RtChunkEdge>(),
        };

        var log = new StringBuilder();
        // The log compares the slider's guid with the requested one to confirm the resolution
        // precondition held.
        log.AppendLine($"slider={slider.InstanceGuid} (should equal requested {sliderGuidStr})");
        var sendTask = session.SendCreateChunkAsync(chunk);
        if (!Task.WhenAny(sendTask).Wait(TimeSpan.FromSeconds(15))) { log.AppendLine("FAIL: SendCreateChunkAsync timed out"); return log.ToString(); }
        if (sendTask.IsFaulted) { log.AppendLine($"FAIL: {sendTask.Exception?.GetBaseException()}"); return log.ToString(); }

        log.AppendLine("OK: source chunk sent");
        return log.ToString();
    }

    /// <summary>
    /// Client B (receiver): wire a brand-new RealtimeDocumentSync into the EXISTING live
    /// GH_Document of the active canvas.
    /// The long-lived RealtimeSession from step 1 is passed in and must still be open -
    /// reconnecting under the same client id would close it (one-live-connection-per-
    /// client-id rule).
    /// </summary>
    public static GH_Document BindReceiver(object sessionHandle, out object syncHandle)
    {
        var session = (RealtimeSession)sessionHandle;

        // Requires an open canvas; the receiver binds to the existing document and never creates
        // one.
        if (Instances.ActiveCanvas?.Document is null)
        {
            throw new InvalidOperationException("BindReceiver requires a real Grasshopper editor with an active document - none found. Open one first (RhinoApp.RunScript(\"_Grasshopper\", false)).");
        }
        GH_Document doc = Instances.ActiveCanvas.Document;
        var localSync = new RealtimeDocumentSync(session);
        // Start precedes seeding and subscription so incoming ops always hit an attached document.
        localSync.Start(doc);
        // Seeded from the welcome so ordered committed ops continue from the server's sequence
        // number.
        localSync.SeedSemanticSequence(session.LastWelcomeSemanticSequence);
        // These handlers are never detached; calling BindReceiver twice on one session applies
        // every op twice.
        session.OpReceived += op => localSync.ApplyIncomingOp(op);
        session.OrderedCommittedOpReceived += committed => localSync.OnOrderedCommittedOp(committed);
        syncHandle = localSync;
        return doc;
    }

    /// <summary>
    /// Null passes through from the sync's diagnostic property unchanged.
    /// </summary>
    public static int? DiagnosticPendingEdgeCount(object syncHandle)
    {
        return ((RealtimeDocumentSync)syncHandle).DiagnosticChunkMaterializerPendingEdgeCount;
    }

    public static bool DiagnosticIsChunkSettled(object syncHandle, Guid chunkOpId)
    {
        return ((RealtimeDocumentSync)syncHandle).DiagnosticIsChunkSettled(chunkOpId);
    }

    /// <summary>
    /// Count of document objects the materializer has accounted for in the
    /// collab doc model.
    /// </summary>
    public static int? DiagnosticCollabDocumentObjectCount(object syncHandle)
    {
        return ((RealtimeDocumentSync)syncHandle).DiagnosticCollabDocumentObjectCount;
    }

    /// <summary>
    /// Dump a GH_Document's top-level objects (and the params of any component found) -
    /// used to verify machine B received exactly the expected scenario-1 objects/edges.
    /// </summary>
    public static string DescribeDocument(GH_Document doc)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"ObjectCount={doc.ObjectCount}");
        // Only top-level objects are listed; component params are printed under their owner.
        foreach (var obj in doc.Objects)
        {
            sb.AppendLine($"  {obj.GetType().Name} guid={obj.InstanceGuid} nick={obj.NickName}");
            if (obj is IGH_Component comp)
            {
                foreach (var p in comp.Params.Input)
                {
                    sb.AppendLine($"    IN  {p.NickName} guid={p.InstanceGuid} sources=[{string.Join(",", EnumerateSourceGuids(p))}]");
                }
                foreach (var p in comp.Params.Output)
                {
                    sb.AppendLine($"    OUT {p.NickName} guid={p.InstanceGuid}");
                }
            }
            else if (obj is IGH_Param param)
            {
                sb.AppendLine($"    PARAM sources=[{string.Join(",", EnumerateSourceGuids(param))}]");
            }
        }
        return sb.ToString();
    }

    private static IEnumerable<Guid> EnumerateSourceGuids(IGH_Param p)
    {
        // Index order equals wire order, so TargetSourceIndex 1 on the panel appears second.
        for (var i = 0; i < p.SourceCount; i++)
        {
            yield return p.Sources[i].InstanceGuid;
        }
    }

    internal static RtChunkObject ToComponentWire(IGH_Component comp)
    {
        var slots = new List<RtChunkParamSlot>();
        // Input and output indices each restart at 0, giving the position within that side.
        var i = 0;
        foreach (var p in comp.Params.Input)
        {
            slots.Add(new RtChunkParamSlot { ParamGuid = p.InstanceGuid.ToString(), Side = "input", Index = i++ });
        }
        i = 0;
        foreach (var p in comp.Params.Output)
        {
            slots.Add(new RtChunkParamSlot { ParamGuid = p.InstanceGuid.ToString(), Side = "output", Index = i++ });
        }
        return new RtChunkObject
        {
            ObjectGuid = comp.InstanceGuid.ToString(),
            Kind = "component",
            GhTypeGuid = comp.ComponentGuid.ToString(),
            NickName = comp.NickName,
            PivotX = comp.Attributes?.Pivot.X ?? 0,
            PivotY = comp.Attributes?.Pivot.Y ?? 0,
            ObjectXml = GhDocumentSnapshot.SerializeObject(comp),
            Params = slots,
        };
    }

    internal static RtChunkObject ToStandaloneParamWire(IGH_DocumentObject obj)
    {
        return new RtChunkObject
        {
            ObjectGuid = obj.InstanceGuid.ToString(),
            Kind = "standaloneParam",
            GhTypeGuid = obj.ComponentGuid.ToString(),
            NickName = obj.NickName,
            PivotX = obj.Attributes?.Pivot.X ?? 0,
            PivotY = obj.Attributes?.Pivot.Y ?? 0,
            ObjectXml = GhDocumentSnapshot.SerializeObject(obj),
            Params = new List<RtChunkParamSlot>(),
        };
    }

    private static GH_NumberSlider NewSlider()
    {
        var slider = new GH_NumberSlider();
        slider.NewInstanceGuid();
        slider.CreateAttributes();
        return slider;
    }

    private static GH_Panel NewPanel()
    {
        var panel = new GH_Panel();
        panel.NewInstanceGuid();
        panel.CreateAttributes();
        return panel;
    }

    private static IGH_Component NewAdditionComponent()
    {
        // The first non-obsolete proxy named Addition that is a component is used; name matching
        // is exact and case-sensitive.
        IGH_ObjectProxy? proxy = Instances.ComponentServer.ObjectProxies
            .FirstOrDefault(p => p.Desc.Name == "Addition" && !p.Obsolete && typeof(IGH_Component).IsAssignableFrom(p.Type));
        if (proxy is null)
        {
            throw new InvalidOperationException("Couldn't find a non-obsolete 'Addition' IGH_Component proxy on this ComponentServer.");
        }
        if (proxy.CreateInstance() is not IGH_Component comp)
        {
            throw new InvalidOperationException("Addition proxy.CreateInstance() didn't return an IGH_Component.");
        }
        // A fresh instance guid is assigned after creation so each call yields a distinct
        // component.
        comp.NewInstanceGuid();
        comp.CreateAttributes();
        return comp;
    }
}
