/*
 * Runs six scenarios that feed CollabCore chunk descriptions into a ChunkMaterializer over a fresh
 * GH_Document and check the resulting Grasshopper objects, wires, pending-edge count and settle
 * state. Each scenario builds fresh sliders, panels or an Addition component, turns them into
 * CollabObject and Edge values through the conversion helpers, applies one or more ChunkCreated
 * values, then reads the live document back by InstanceGuid. The conversion helpers reuse each
 * object's InstanceGuid as its CollabCore id, which is what lets the checks find materialized
 * objects again. All results go to one shared Recorder, whose counts and lines become the returned
 * report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CollabCore;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace Drift.Grasshopper;

/// <summary>
/// Runnable scenario harness for the <see cref="ChunkMaterializer"/> handoff-critical test suite.
/// It runs against a real <see cref="GH_Document"/>, with no UI and no live socket. It covers:
/// consumer-before-source buffering, component-owned ParamId stability across the ghxml
/// round-trip, cross-chunk pending edges, idempotent re-apply, the realize-verification failure
/// path, and a cross-origin causal chain driven by the real <see cref="CollabReducer"/> rather
/// than a hand-crafted effect list.
///
/// Returns a human-readable pass/fail report rather than throwing, so a whole run can be
/// eyeballed in one log dump.
/// </summary>
public static class ChunkMaterializerHarness
{
    /// <summary>
    /// One Recorder is shared by every scenario, so the pass and fail totals in the header cover
    /// the whole run, and the log lines keep the order in which the scenarios ran.
    /// </summary>
    public static string RunAllScenarios()
    {
        // Scenarios run one after another in this order. A scenario that throws is caught inside
        // RunScenario, so the scenarios after it still run.
        var recorder = new Recorder();

        RunScenario(recorder, "Scenario1_SimpleConnectedChunk", Scenario1_SimpleConnectedChunk);
        RunScenario(recorder, "Scenario2_AdversarialOrder", Scenario2_AdversarialOrder);
        RunScenario(recorder, "Scenario3_CrossChunkPending", Scenario3_CrossChunkPending);
        RunScenario(recorder, "Scenario4_Idempotency", Scenario4_Idempotency);
        RunScenario(recorder, "Scenario5_FailurePath", Scenario5_FailurePath);
        RunScenario(recorder, "Scenario6_CoreValidRealizationLag", Scenario6_CoreValidRealizationLag);

        // The header line is built only after every scenario has run, so its totals match the PASS
        // and FAIL lines below it.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"=== ChunkMaterializerHarness: {recorder.Pass} passed, {recorder.Fail} failed ===");
        foreach (var line in recorder.Lines) sb.AppendLine(line);
        return sb.ToString();
    }

    /// <summary>
    /// Wraps one scenario so an exception becomes a single recorded failure instead of ending the
    /// run.
    /// </summary>
    private static void RunScenario(Recorder r, string name, Action<Recorder> scenario)
    {
        r.Lines.Add($"--- {name} ---");
        try
        {
            // Checks the scenario recorded before it threw stay in the log and counts, so one
            // failing scenario can show several PASS lines followed by one FAIL line.
            scenario(r);
        }
        catch (Exception e)
        {
            // A thrown scenario adds exactly one failure, however many checks it never reached.
            r.Fail++;
            r.Lines.Add($"[FAIL] {name} threw unexpectedly: {e.GetType().FullName}: {e.Message}");
        }
    }

    // ---- Scenario 1: simple connected chunk (standalone params + one component + outside consumer) ----

    private static void Scenario1_SimpleConnectedChunk(Recorder r)
    {
        // Each scenario builds new instances with fresh InstanceGuids, so no ids are shared
        // between scenarios or with earlier runs.
        var sliderX = NewSlider();
        var sliderY = NewSlider();
        var addition = NewAdditionComponent();
        var panel = NewPanel();

        // The component's own input rows are the edge targets. Their InstanceGuids come from the
        // freshly created component and must survive the ghxml round-trip for the wiring checks to
        // pass.
        var addA = addition.Params.Input[0];
        var addB = addition.Params.Input[1];

        // Both slider-to-panel edges target the same panel. Their last Edge arguments, 0 for
        // sliderY and 1 for sliderX, match the source order the panel check expects.
        var edges = new List<Edge>
        {
            new(Pid(sliderX), Pid(addA), 0),
            new(Pid(sliderY), Pid(addB), 0),
            new(Pid(sliderY), Pid(panel), 0),
            new(Pid(sliderX), Pid(panel), 1),
        };

        // In this list the sources come before their consumers. Scenario 2 uses the same objects
        // in reverse to show that the order does not change the result.
        var objects = new List<CollabObject>
        {
            ToStandaloneParamCollabObject(sliderX),
            ToStandaloneParamCollabObject(sliderY),
            ToComponentCollabObject(addition),
            ToStandaloneParamCollabObject(panel),
        };

        var doc = new GH_Document();
        var m = new ChunkMaterializer(doc);
        var settled = new List<OperationId>();
        // The handler records every settle notification, so the checks below can count how often
        // one chunk id fired.
        m.ChunkSettled += id => settled.Add(id);

        var chunkId = OperationId.New();
        m.ApplyChunkCreated(chunkId, new ChunkCreated(objects, edges));

        // The count is 4 and not 7 because the Addition component's A, B and output rows live
        // inside the component and are not top-level document objects.
        r.Check("S1 object count == 4", doc.ObjectCount == 4, $"got {doc.ObjectCount}");
        r.Check("S1 all InstanceGuids present in target doc",
            doc.FindObject(sliderX.InstanceGuid, true) != null
            && doc.FindObject(sliderY.InstanceGuid, true) != null
            && doc.FindObject(addition.InstanceGuid, true) != null
            && doc.FindObject(panel.InstanceGuid, true) != null);

        // The second argument of FindObject limits the search to top-level objects. That finds the
        // component and the standalone params, but not a component's own rows.
        var additionLive = doc.FindObject(addition.InstanceGuid, true) as IGH_Component;
        r.Check("S1 addition component-owned ParamIds match",
            additionLive != null
            && additionLive.Params.Input[0].InstanceGuid == addA.InstanceGuid
            && additionLive.Params.Input[1].InstanceGuid == addB.InstanceGuid
            && additionLive.Params.Output[0].InstanceGuid == addition.Params.Output[0].InstanceGuid);

        // A component's input rows are not top-level objects, so the search passes false to look
        // inside components.
        var addALive = doc.FindObject(addA.InstanceGuid, false) as IGH_Param;
        var addBLive = doc.FindObject(addB.InstanceGuid, false) as IGH_Param;
        r.Check("S1 addition.A sources == [sliderX], count 1",
            addALive != null && addALive.SourceCount == 1
            && addALive.Sources[0].InstanceGuid == sliderX.InstanceGuid,
            addALive is null ? "addALive null" : $"count={addALive.SourceCount}");
        r.Check("S1 addition.B sources == [sliderY], count 1",
            addBLive != null && addBLive.SourceCount == 1
            && addBLive.Sources[0].InstanceGuid == sliderY.InstanceGuid,
            addBLive is null ? "addBLive null" : $"count={addBLive.SourceCount}");

        var panelLive = doc.FindObject(panel.InstanceGuid, true) as IGH_Param;
        // Two edges target the panel and each was applied once, so any count other than 2 means an
        // edge was lost or duplicated.
        r.Check("S1 panel sources count == 2, no duplicates",
            panelLive != null && panelLive.SourceCount == 2);
        r.Check("S1 panel sources order == [sliderY, sliderX]",
            panelLive != null && panelLive.SourceCount == 2
            && panelLive.Sources[0].InstanceGuid == sliderY.InstanceGuid
            && panelLive.Sources[1].InstanceGuid == sliderX.InstanceGuid,
            panelLive is null
                ? "panelLive null"
                : string.Join(",", Enumerable.Range(0, panelLive.SourceCount).Select(i => panelLive.Sources[i].InstanceGuid)));
        // Every source exists inside the same chunk, so no edge should be left waiting and the
        // chunk should settle during this one call.
        r.Check("S1 PendingEdgeCount == 0", m.PendingEdgeCount == 0, $"got {m.PendingEdgeCount}");
        r.Check("S1 chunk settled == true", m.IsChunkSettled(chunkId));
        r.Check("S1 ChunkSettled event fired exactly once",
            settled.Count(id => id == chunkId) == 1);
    }

    // ---- Scenario 2: adversarial order (consumer objects in the ChunkCreated list before the
    // sources they reference) -- same end state as scenario 1, different apply order. ----

    private static void Scenario2_AdversarialOrder(Recorder r)
    {
        // Same objects and edges as scenario 1. Only the order of the object list changes.
        var sliderX = NewSlider();
        var sliderY = NewSlider();
        var addition = NewAdditionComponent();
        var panel = NewPanel();

        var addA = addition.Params.Input[0];
        var addB = addition.Params.Input[1];

        var edges = new List<Edge>
        {
            new(Pid(sliderX), Pid(addA), 0),
            new(Pid(sliderY), Pid(addB), 0),
            new(Pid(sliderY), Pid(panel), 0),
            new(Pid(sliderX), Pid(panel), 1),
        };

        // The whole point: sources go AFTER the things that reference them in this list.
        var objects = new List<CollabObject>
        {
            ToComponentCollabObject(addition),
            ToStandaloneParamCollabObject(panel),
            ToStandaloneParamCollabObject(sliderY),
            ToStandaloneParamCollabObject(sliderX),
        };

        // A separate document and materializer keep this scenario apart from scenario 1's state.
        var doc = new GH_Document();
        var m = new ChunkMaterializer(doc);
        var chunkId = OperationId.New();
        m.ApplyChunkCreated(chunkId, new ChunkCreated(objects, edges));

        // The same count as scenario 1 shows that the list order only changes the order of
        // creation, not which objects are created.
        r.Check("S2 object count == 4", doc.ObjectCount == 4, $"got {doc.ObjectCount}");

        var addALive = doc.FindObject(addA.InstanceGuid, false) as IGH_Param;
        var addBLive = doc.FindObject(addB.InstanceGuid, false) as IGH_Param;
        var panelLive = doc.FindObject(panel.InstanceGuid, true) as IGH_Param;
        r.Check("S2 addition.A wired to sliderX despite consumer-first order",
            addALive != null && addALive.SourceCount == 1
            && addALive.Sources[0].InstanceGuid == sliderX.InstanceGuid);
        r.Check("S2 addition.B wired to sliderY despite consumer-first order",
            addBLive != null && addBLive.SourceCount == 1
            && addBLive.Sources[0].InstanceGuid == sliderY.InstanceGuid);
        r.Check("S2 panel sources order preserved [sliderY, sliderX] despite consumer-first order",
            panelLive != null && panelLive.SourceCount == 2
            && panelLive.Sources[0].InstanceGuid == sliderY.InstanceGuid
            && panelLive.Sources[1].InstanceGuid == sliderX.InstanceGuid);
        r.Check("S2 PendingEdgeCount == 0", m.PendingEdgeCount == 0, $"got {m.PendingEdgeCount}");
        r.Check("S2 chunk settled == true", m.IsChunkSettled(chunkId));
    }

    // ---- Scenario 3: cross-chunk pending edges (explicit consumer chunk applied BEFORE its source
    // chunk). ----

    private static void Scenario3_CrossChunkPending(Recorder r)
    {
        // No panel here. Two edges run from two sliders into the component's two inputs, and they
        // are split across two chunks.
        var sliderX = NewSlider();
        var sliderY = NewSlider();
        var addition = NewAdditionComponent();

        var addA = addition.Params.Input[0];
        var addB = addition.Params.Input[1];

        // The edges are kept in variables because chunk A carries them while their sources only
        // arrive with chunk B.
        var edgeA = new Edge(Pid(sliderX), Pid(addA), 0);
        var edgeB = new Edge(Pid(sliderY), Pid(addB), 0);

        var doc = new GH_Document();
        var m = new ChunkMaterializer(doc);
        var settled = new List<OperationId>();
        m.ChunkSettled += id => settled.Add(id);

        // Chunk A: ONLY the component + its two inbound edges. Sources don't exist yet.
        var chunkAId = OperationId.New();
        m.ApplyChunkCreated(chunkAId, new ChunkCreated(
            new[] { ToComponentCollabObject(addition) },
            new[] { edgeA, edgeB }));

        // Only the component exists after chunk A. Its rows are inside it, so the top-level count
        // is 1.
        r.Check("S3 after chunk A: object count == 1",
            doc.ObjectCount == 1, $"got {doc.ObjectCount}");
        // Both edges name sources that are not in the document yet, so both are expected to be
        // buffered rather than dropped.
        r.Check("S3 after chunk A: PendingEdgeCount == 2", m.PendingEdgeCount == 2, $"got {m.PendingEdgeCount}");
        r.Check("S3 after chunk A: chunk A unsettled", !m.IsChunkSettled(chunkAId));
        r.Check("S3 after chunk A: no settle event yet", !settled.Contains(chunkAId));

        var addALive = doc.FindObject(addA.InstanceGuid, false) as IGH_Param;
        var addBLive = doc.FindObject(addB.InstanceGuid, false) as IGH_Param;
        // The component's inputs must exist but stay unwired while their edges are pending.
        r.Check("S3 after chunk A: addition.A has 0 real sources",
            addALive != null && addALive.SourceCount == 0);
        r.Check("S3 after chunk A: addition.B has 0 real sources",
            addBLive != null && addBLive.SourceCount == 0);

        // Chunk B: just the two standalone params the pending edges were waiting on.
        var chunkBId = OperationId.New();
        // Chunk B carries no edges of its own. Any wiring that appears after it can only come from
        // edges buffered under chunk A.
        m.ApplyChunkCreated(chunkBId, new ChunkCreated(
            new[] { ToStandaloneParamCollabObject(sliderX), ToStandaloneParamCollabObject(sliderY) },
            Array.Empty<Edge>()));

        // One component plus two sliders gives 3.
        r.Check("S3 after chunk B: object count == 3",
            doc.ObjectCount == 3, $"got {doc.ObjectCount}");
        r.Check("S3 after chunk B: PendingEdgeCount == 0", m.PendingEdgeCount == 0, $"got {m.PendingEdgeCount}");
        // Chunk A settles as a side effect of applying chunk B, once its last pending edge is
        // resolved.
        r.Check("S3 after chunk B: chunk A now settled", m.IsChunkSettled(chunkAId));
        r.Check("S3 after chunk B: chunk A settle event fired", settled.Contains(chunkAId));

        var addALiveAfter = doc.FindObject(addA.InstanceGuid, false) as IGH_Param;
        var addBLiveAfter = doc.FindObject(addB.InstanceGuid, false) as IGH_Param;
        r.Check("S3 after chunk B: addition.A really wired to sliderX",
            addALiveAfter != null && addALiveAfter.SourceCount == 1
            && addALiveAfter.Sources[0].InstanceGuid == sliderX.InstanceGuid);
        r.Check("S3 after chunk B: addition.B really wired to sliderY",
            addBLiveAfter != null && addBLiveAfter.SourceCount == 1
            && addBLiveAfter.Sources[0].InstanceGuid == sliderY.InstanceGuid);
    }

    // ---- Scenario 4: idempotency (re-deliver the exact same edge twice). ----

    private static void Scenario4_Idempotency(Recorder r)
    {
        // One slider and one edge into input A are enough to test a duplicate delivery.
        var slider = NewSlider();
        var addition = NewAdditionComponent();
        var addA = addition.Params.Input[0];

        var edge = new Edge(Pid(slider), Pid(addA), 0);
        var objects = new List<CollabObject>
        {
            ToStandaloneParamCollabObject(slider),
            ToComponentCollabObject(addition),
        };

        var doc = new GH_Document();
        var m = new ChunkMaterializer(doc);
        var settled = new List<OperationId>();
        m.ChunkSettled += id => settled.Add(id);

        var chunk1Id = OperationId.New();
        // Both ends of the edge are in this chunk, so the first delivery should wire it at once.
        m.ApplyChunkCreated(chunk1Id, new ChunkCreated(objects, new[] { edge }));

        var addALive = doc.FindObject(addA.InstanceGuid, false) as IGH_Param;
        r.Check("S4 chunk1: wired once",
            addALive != null && addALive.SourceCount == 1,
            addALive is null ? "null" : $"count={addALive.SourceCount}");
        r.Check("S4 chunk1: settled", m.IsChunkSettled(chunk1Id));
        r.Check("S4 chunk1: settle event fired exactly once",
            settled.Count(id => id == chunk1Id) == 1);

        // Re-apply the same edge (replay / duplicate-token delivery).
        var chunk2Id = OperationId.New();
        // The second chunk has no objects, only the identical edge. Its source and target already
        // exist and are already joined.
        m.ApplyChunkCreated(chunk2Id, new ChunkCreated(Array.Empty<CollabObject>(), new[] { edge }));

        var addALiveAfter = doc.FindObject(addA.InstanceGuid, false) as IGH_Param;
        r.Check("S4 chunk2: still exactly 1 source (no duplicate wire)",
            addALiveAfter != null && addALiveAfter.SourceCount == 1,
            addALiveAfter is null ? "null" : $"count={addALiveAfter.SourceCount}");
        // The duplicate edge is expected to count as resolved, so chunk2 settles even though no
        // new wire is added.
        r.Check("S4 chunk2: also settled (edge was already realizable)",
            m.IsChunkSettled(chunk2Id));
        r.Check("S4 chunk2: settle event fired exactly once for chunk2",
            settled.Count(id => id == chunk2Id) == 1);
        // Settling chunk2 must not fire chunk1's settle event again, so chunk1's total stays at 1.
        r.Check("S4 chunk1 settle event still only once (no double-fire from chunk2's re-apply)",
            settled.Count(id => id == chunk1Id) == 1);
        r.Check("S4 PendingEdgeCount == 0", m.PendingEdgeCount == 0, $"got {m.PendingEdgeCount}");
    }

    // ---- Scenario 5: failure path -- an expected-slot list whose ids can't match the params the
    // materialized object actually carries. ----

    private static void Scenario5_FailurePath(Recorder r)
    {
        // Builds the same kind of slot list as ToComponentCollabObject, except the pivot below is
        // fixed at the origin.
        var addition = NewAdditionComponent();
        var genuineParams = new List<ParamSlot>();
        var index = 0;
        foreach (var p in addition.Params.Input)
            genuineParams.Add(new ParamSlot(Pid(p), ParamSide.Input, index++));
        // The output index restarts at 0. For Addition this gives A as input 0, B as input 1 and
        // the result as output 0.
        index = 0;
        foreach (var p in addition.Params.Output)
            genuineParams.Add(new ParamSlot(Pid(p), ParamSide.Output, index++));

        // Corrupt the expected-slot list: replace one slot's id with a fresh, definitely-unknown
        // one, so the materialized object's actual-slot-id-set can't possibly match it.
        var corrupted = genuineParams.ToList();
        // A non-destructive `with` copy swaps in a new random ParamId for input 0 while keeping
        // its side and index. ToList gave a separate list, so only corrupted changes.
        corrupted[0] = corrupted[0] with { Id = ParamId.New() };

        var state = new ComponentState(
            addition.ComponentGuid.ToString(),
            addition.NickName,
            new Point2D(0, 0),
            corrupted,
            new Dictionary<string, string>());

        // The ghxml is taken from the real component, so it still holds the genuine input ids,
        // which the corrupted slot list no longer matches.
        var ghxml = GhReconstruction.SerializeObject(addition);
        var obj = new CollabObject(
            Oid(addition),
            ObjectKind.Component,
            state,
            new MaterializationPayload("GHXML", ghxml));

        // Nothing reads the document afterwards, so it is created inline.
        var m = new ChunkMaterializer(new GH_Document());
        var chunkId = OperationId.New();

        // threw is set only for MaterializationException. Any other exception records its type
        // name so the failure detail says what was thrown instead.
        var threw = false;
        string? actualExType = null;
        string? message = null;
        try
        {
            m.ApplyChunkCreated(chunkId, new ChunkCreated(new[] { obj }, Array.Empty<Edge>()));
        }
        catch (MaterializationException e)
        {
            threw = true;
            message = e.Message;
        }
        catch (Exception e)
        {
            actualExType = e.GetType().FullName;
            message = e.Message;
        }

        // The detail shows either the wrong exception type or that nothing was thrown. It is
        // printed only when threw is false.
        r.Check(
            "S5 mismatched expected-vs-actual params throws MaterializationException",
            threw,
            actualExType is not null ? $"threw {actualExType} instead: {message}" : "no exception thrown");
    }

    // ---- Scenario 6: core-valid realization-lag interleaving, powered by the REAL CollabReducer
    // (not a hand-crafted effect list) -- proves the materializer's ordering contract isn't
    // vacuously satisfied by the reducer. ----

    private static void Scenario6_CoreValidRealizationLag(Recorder r)
    {
        // Unlike scenarios 1 to 5, the ChunkCreated values here come from CollabReducer.Apply
        // rather than being built by hand.
        var slider = NewSlider();
        var addition = NewAdditionComponent();
        var addA = addition.Params.Input[0];

        // One CollabDocument receives both operations in order, so op2's edge can refer to the
        // slider that op1 has already added to it.
        var collabDoc = new CollabDocument();
        var reducer = new CollabReducer(0L);

        // op1 (source): creates the slider alone.
        var op1 = new Operation(OperationId.New(), 1, new CreateChunkPayload(
            new[] { ToStandaloneParamCollabObject(slider) },
            Array.Empty<Edge>()));

        // If the reducer rejects op1, the check fails and the scenario stops, because the later
        // steps need result1.
        ApplyResult result1;
        try
        {
            result1 = reducer.Apply(collabDoc, op1);
        }
        catch (Exception e)
        {
            r.Check("S6 op1 (source) accepted by real CollabReducer", false, $"threw {e.GetType().Name}: {e.Message}");
            return;
        }
        r.Check("S6 op1 (source) accepted by real CollabReducer", true);

        // op2 (consumer): the addition component plus an edge from the slider op1 just created
        // into the addition's first input.
        var edge = new Edge(Pid(slider), Pid(addA), 0);
        var op2 = new Operation(OperationId.New(), 2, new CreateChunkPayload(
            new[] { ToComponentCollabObject(addition) },
            new[] { edge }));

        ApplyResult result2;
        try
        {
            // op2 is applied after op1 against the same document, so the reducer sees a consumer
            // whose source is already present.
            result2 = reducer.Apply(collabDoc, op2);
        }
        catch (Exception e)
        {
            r.Check("S6 op2 (consumer, valid reference to already-canonical source) accepted",
                false, $"threw {e.GetType().Name}: {e.Message}");
            return;
        }
        r.Check("S6 op2 (consumer, valid reference to already-canonical source) accepted", true);

        // Takes the first ChunkCreated among each result's effects. Other effect types are ignored
        // here.
        var effect1 = result1.Effects.OfType<ChunkCreated>().FirstOrDefault();
        var effect2 = result2.Effects.OfType<ChunkCreated>().FirstOrDefault();
        r.Check("S6 both ops produced a ChunkCreated effect",
            effect1 is not null && effect2 is not null);
        // Without both effects the materializer steps cannot run, so the scenario ends after
        // recording the failed check.
        if (effect1 is null || effect2 is null) return;

        // The materializer gets a new GH_Document, separate from the reducer's CollabDocument.
        // Only the effects link them.
        var doc = new GH_Document();
        var m = new ChunkMaterializer(doc);
        var settled = new List<OperationId>();
        m.ChunkSettled += id => settled.Add(id);

        // Apply the CONSUMER's effect FIRST -- op2 is causally AFTER op1 -- while the slider it
        // references isn't materialized yet.
        m.ApplyChunkCreated(op2.Id, effect2);

        // Only the Addition component exists at this point, so the count is 1 and its single
        // inbound edge should be pending.
        r.Check("S6 after consumer effect (source not yet materialized): object count == 1",
            doc.ObjectCount == 1, $"got {doc.ObjectCount}");
        r.Check("S6 after consumer effect: PendingEdgeCount == 1",
            m.PendingEdgeCount == 1, $"got {m.PendingEdgeCount}");
        r.Check("S6 after consumer effect: consumer chunk not yet settled", !m.IsChunkSettled(op2.Id));

        var addALive = doc.FindObject(addA.InstanceGuid, false) as IGH_Param;
        r.Check("S6 after consumer effect: addition.A has 0 real sources (edge still pending)",
            addALive != null && addALive.SourceCount == 0);

        // Now apply the SOURCE's effect, which wakes/resolves the buffered edge.
        m.ApplyChunkCreated(op1.Id, effect1);

        // Applying op1's slider brings the count to 2 and should resolve the edge buffered under
        // op2's id.
        r.Check("S6 after source effect: object count == 2", doc.ObjectCount == 2, $"got {doc.ObjectCount}");
        r.Check("S6 after source effect: PendingEdgeCount == 0 (woke + resolved)",
            m.PendingEdgeCount == 0, $"got {m.PendingEdgeCount}");
        r.Check("S6 after source effect: consumer chunk now settled", m.IsChunkSettled(op2.Id));
        r.Check("S6 after source effect: consumer chunk settle event fired exactly once",
            settled.Count(id => id == op2.Id) == 1);

        var addALiveAfter = doc.FindObject(addA.InstanceGuid, false) as IGH_Param;
        r.Check("S6 after source effect: addition.A really wired (AddSource) to the slider",
            addALiveAfter != null && addALiveAfter.SourceCount == 1
            && addALiveAfter.Sources[0].InstanceGuid == slider.InstanceGuid);
    }

    // ---- CollabCore <-> GH_Object conversion helpers (the materializer itself only consumes the
    // CollabCore shapes; these live here so the harness stays self-contained) ----

    private static ParamId Pid(IGH_Param p) => new(p.InstanceGuid);

    /// <summary>
    /// Like Pid, this wraps the InstanceGuid directly, so a CollabCore id and its Grasshopper
    /// object always share one Guid.
    /// </summary>
    private static ObjectId Oid(IGH_DocumentObject o) => new(o.InstanceGuid);

    /// <summary>
    /// Builds a component CollabObject: a <see cref="ComponentState"/> over its current Params plus
    /// a ghxml materialization payload from <c>GhReconstruction.SerializeObject</c>.
    /// </summary>
    private static CollabObject ToComponentCollabObject(IGH_Component comp)
    {
        // Slots are recorded in the component's current row order. Inputs are numbered from 0,
        // then outputs are numbered from 0 again.
        var slots = new List<ParamSlot>();
        var inputIndex = 0;
        foreach (var p in comp.Params.Input)
            slots.Add(new ParamSlot(Pid(p), ParamSide.Input, inputIndex++));
        var outputIndex = 0;
        foreach (var p in comp.Params.Output)
            slots.Add(new ParamSlot(Pid(p), ParamSide.Output, outputIndex++));

        // The component's type Guid goes in as a string, together with its nickname, pivot and
        // slot list. The dictionary is always empty here.
        var state = new ComponentState(
            comp.ComponentGuid.ToString(),
            comp.NickName,
            PivotOf(comp),
            slots,
            new Dictionary<string, string>());

        // The ghxml payload is serialized from the live component, so the ids inside it match the
        // slot ids built above.
        var ghxml = GhReconstruction.SerializeObject(comp);
        return new CollabObject(
            Oid(comp),
            ObjectKind.Component,
            state,
            new MaterializationPayload("GHXML", ghxml));
    }

    /// <summary>
    /// A standalone param (slider/panel = <see cref="IGH_Param"/> directly, not a component's
    /// param row) -- <see cref="ParamState"/>'s component id string is that param's OWN
    /// ComponentGuid, since there is no parent component here.
    /// </summary>
    private static CollabObject ToStandaloneParamCollabObject(IGH_Param p)
    {
        var obj = (IGH_DocumentObject)p;
        var state = new ParamState(
            obj.ComponentGuid.ToString(),
            obj.NickName,
            PivotOf(obj),
            null);

        // Serialized from the same object as the state, so the payload and the ParamState describe
        // one param.
        var ghxml = GhReconstruction.SerializeObject(obj);
        return new CollabObject(
            Oid(obj),
            ObjectKind.Param,
            state,
            new MaterializationPayload("GHXML", ghxml));
    }

    /// <summary>
    /// Gives the object's canvas pivot as a Point2D, or the origin when no attributes exist.
    /// </summary>
    private static Point2D PivotOf(IGH_DocumentObject obj)
    {
        // Objects whose CreateAttributes was never called have no attributes, so the origin is
        // used instead of throwing.
        if (obj.Attributes is null) return new Point2D(0, 0);
        var pivot = obj.Attributes.Pivot;
        // The pivot's single-precision coordinates are widened to double for Point2D.
        return new Point2D(pivot.X, (double)pivot.Y);
    }

    // ---- fresh-instance scaffolding ----

    private static GH_NumberSlider NewSlider()
    {
        // A fresh InstanceGuid keeps each slider's id distinct. CreateAttributes gives it
        // attributes so PivotOf reads a real pivot.
        var s = new GH_NumberSlider();
        s.NewInstanceGuid();
        s.CreateAttributes();
        return s;
    }

    private static GH_Panel NewPanel()
    {
        // Set up in the same way as NewSlider, for the same reasons.
        var p = new GH_Panel();
        p.NewInstanceGuid();
        p.CreateAttributes();
        return p;
    }

    /// <summary>
    /// Instantiates a real, default-fresh Addition component via its Grasshopper ObjectProxy --
    /// the same way Grasshopper itself builds a new Addition instance.
    /// </summary>
    private static IGH_Component NewAdditionComponent()
    {
        // Needs a loaded Grasshopper ComponentServer. Without a matching proxy this throws
        // InvalidOperationException, which RunScenario records as that scenario's failure.
        var server = global::Grasshopper.Instances.ComponentServer;
        // Takes the first proxy named Addition that is not obsolete and whose type implements
        // IGH_Component. If there are several matches, the order of ObjectProxies decides which
        // one is used.
        var proxy = server.ObjectProxies.FirstOrDefault(p =>
            p.Desc.Name == "Addition"
            && !p.Obsolete
            && typeof(IGH_Component).IsAssignableFrom(p.Type));
        if (proxy is null)
            throw new InvalidOperationException("Couldn't find a non-obsolete 'Addition' IGH_Component proxy on this ComponentServer.");

        // The `as` cast turns a proxy that builds some other type into null, and the throw then
        // reports it clearly instead of failing later.
        var instance = proxy.CreateInstance() as IGH_Component
            ?? throw new InvalidOperationException("Addition proxy.CreateInstance() didn't return an IGH_Component.");
        // A fresh InstanceGuid and attributes, as for sliders. The component's own rows keep
        // whatever ids CreateInstance gave them.
        instance.NewInstanceGuid();
        instance.CreateAttributes();
        return instance;
    }

    // ---- small reporting helper ----

    private sealed class Recorder
    {
        /// <summary>
        /// Plain public counters. Every Check call increases exactly one of them, so Pass + Fail
        /// equals the number of checks made plus scenarios that threw.
        /// </summary>
        public int Pass;
        public int Fail;
        public readonly List<string> Lines = new();

        /// <summary>
        /// Adds one PASS or FAIL line. The detail text is added only to failures, and only when it
        /// is not empty.
        /// </summary>
        public void Check(string name, bool condition, string detail = "")
        {
            if (condition)
            {
                Pass++;
                Lines.Add($"[PASS] {name}");
            }
            else
            {
                Fail++;
                // For example, a failed check with detail "got 3" is logged as "[FAIL] S1 object
                // count == 4 - got 3".
                Lines.Add($"[FAIL] {name}" + (detail.Length > 0 ? $" - {detail}" : ""));
            }
        }
    }
}
