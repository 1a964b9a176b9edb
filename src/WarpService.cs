/*
 * Pairs warp pads that share a tag and moves the local player from one pad to its partner, using a
 * query and reply between client and server. On the server, each frame continues a scan of all pad
 * ZDOs, and each finished scan is copied into a snapshot. On the client, the code finds the live
 * pad the player stands on and sends the server a query at most once per second, tagged with a
 * fresh token. The server checks the sender's distance to the pad, resolves the pair from the
 * snapshot and returns a PairState with the target id. The client acts only on the reply carrying
 * its latest token, re-checks everything locally, then resets the character's physics and places
 * it on the target.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ValheimQuickWarp
{
    /// <summary>
    /// These values travel as their int, so both ends must share this order.
    /// </summary>
    internal enum PairState { Ready, Updating, NoTag, Missing, Duplicate, TooFar, Invalid }

    public sealed class WarpService : MonoBehaviour
    {
        /// <summary>
        /// SolidMask is what the landing raycast must hit; BlockingMask adds the character layers
        /// so that other characters also block a destination.
        /// </summary>
        internal static readonly int SolidMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain", "vehicle");
        private static readonly int BlockingMask = SolidMask | LayerMask.GetMask("character", "character_net", "character_ghost");
        /// <summary>
        /// Any of these handles may be null. Reply refuses to warp without MaxAltitude, LastGround
        /// or ResetGround; the others are only called through null-conditional access.
        /// </summary>
        private static readonly FieldInfo MaxAltitude = AccessTools.Field(typeof(Character), "m_maxAirAltitude");
        private static readonly FieldInfo LastGround = AccessTools.Field(typeof(Character), "m_lastGroundTouch");
        private static readonly FieldInfo FallTimer = AccessTools.Field(typeof(Character), "m_fallTimer");
        private static readonly MethodInfo ResetGround = AccessTools.Method(typeof(Character), "ResetGroundContact");
        private static readonly MethodInfo InvalidateLiquid = AccessTools.Method(typeof(Character), "InvalidateCachedLiquidDepth");
        private static readonly MethodInfo ResetCloth = AccessTools.Method(typeof(Character), "ResetCloth");
        private const string QueryRpc = "QW_QueryPair_v1", ReplyRpc = "QW_PairReply_v1";
        /// <summary>
        /// scanning fills across several frames; snapshot holds only the last complete result, so
        /// Resolve never reads a partial list.
        /// </summary>
        private ZRoutedRpc router; private ZDOMan world; private readonly List<ZDO> scanning = new List<ZDO>(), snapshot = new List<ZDO>();
        /// <summary>
        /// Time of the last accepted query per sender, used for a 0.4 s throttle.
        /// </summary>
        private readonly Dictionary<long, float> lastQueries = new Dictionary<long, float>();
        /// <summary>
        /// blocked is the pad the player just arrived on, ignored until they step off it so they
        /// are not sent straight back; pending is the token of the newest query.
        /// </summary>
        private int scanCursor; private bool scanActive, snapshotReady; private float nextScan, nextQuery, cooldown; private WarpPad occupied, blocked; private int sequence, pending; private Player lastPlayer;

        private void Update()
        {
            if (ZRoutedRpc.instance == null || !ZNet.instance || ZDOMan.instance == null) return;
            // Registers the handlers again whenever the instance object changes, since handlers
            // belong to the old router.
            if (router != ZRoutedRpc.instance)
            {
                router = ZRoutedRpc.instance;
                router.Register<ZDOID, int>(QueryRpc, Query);
                router.Register<ZDOID, ZDOID, int, int>(ReplyRpc, Reply);
            }
            // A new ZDOMan invalidates every cached ZDO, so all scan state resets and the next
            // Scan starts at once.
            if (world != ZDOMan.instance) { world = ZDOMan.instance; snapshot.Clear(); scanning.Clear(); lastQueries.Clear(); snapshotReady = scanActive = false; scanCursor = 0; nextScan = 0; }
            if (ZNet.instance.IsServer()) Scan();
            Player p = Player.m_localPlayer;
            if (!p) { occupied = blocked = null; lastPlayer = null; return; }
            if (p != lastPlayer) { occupied = blocked = null; lastPlayer = p; nextQuery = 0; }
            if (blocked && !blocked.Contains(p, false)) blocked = null;
            if (!Eligible(p)) { occupied = null; return; }
            WarpPad found = null;
            foreach (WarpPad pad in WarpPad.Live) if (pad && pad.Contains(p, true)) { found = pad; break; }
            if (found != occupied) { occupied = found; nextQuery = 0; }
            // After a warp, cooldown is now + 0.7 s; a changed pad sets nextQuery to 0, so a new
            // pad is queried immediately.
            if (occupied == null || occupied == blocked || Time.time < cooldown || Time.time < nextQuery) return;
            nextQuery = Time.time + 1f;
            // The query goes to the server's UID, which on a host is its own, and to 0 when there
            // is no server peer. Incrementing sequence makes any earlier reply stale.
            router.InvokeRoutedRPC(ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0L, QueryRpc, occupied.Id, pending = ++sequence);
        }

        private static bool Eligible(Player p) { return p.IsOwner() && !p.IsDead() && !p.InIntro() && !p.IsTeleporting() && !p.IsAttached() && !p.InDodge(); }

        private void Scan()
        {
            // A new scan starts every 2 s and advances each frame until the iterative call reports
            // completion.
            if (!scanActive && Time.time < nextScan) return;
            if (!scanActive) { scanning.Clear(); scanCursor = 0; scanActive = true; }
            if (!world.GetAllZDOsWithPrefabIterative(Plugin.PrefabName, scanning, ref scanCursor)) return;
            snapshot.Clear(); snapshot.AddRange(scanning); snapshotReady = true; scanActive = false; nextScan = Time.time + 2f;
        }

        private void Query(long sender, ZDOID sourceId, int token)
        {
            // && binds tighter than ||, so a query is dropped only when the sender has an entry
            // less than 0.4 s old. Only accepted queries refresh the timestamp.
            if (!ZNet.instance || !ZNet.instance.IsServer() || lastQueries.TryGetValue(sender, out float last) && Time.time - last < 0.4f) return;
            lastQueries[sender] = Time.time;
            ZDO source = world.GetZDO(sourceId); ZDOID actor;
            // The host's own queries use the local player; a query from an unknown peer is
            // dropped.
            if (sender == ZNet.GetUID() && Player.m_localPlayer) actor = Player.m_localPlayer.GetZDOID(); else { ZNetPeer peer = ZNet.instance.GetPeer(sender); if (peer == null) return; actor = peer.m_characterID; }
            ZDO character = world.GetZDO(actor);
            // Invalid requests get no reply at all, so the client simply tries again after its 1 s
            // interval.
            if (source == null || !source.IsValid() || source.GetPrefab() != Plugin.PrefabName.GetStableHashCode() || character == null || Vector3.Distance(character.GetPosition(), source.GetPosition()) > 4f) return;
            PairState state = Resolve(source, out ZDO target); router.InvokeRoutedRPC(sender, ReplyRpc, sourceId, target != null ? target.m_uid : ZDOID.None, (int)state, token);
        }

        private PairState Resolve(ZDO source, out ZDO target)
        {
            // A missing tag gives NoTag even before the first snapshot exists.
            target = null; string tag = source.GetString(Plugin.TagKey, ""); if (tag.Length == 0) return PairState.NoTag;
            if (!snapshotReady) return PairState.Updating;
            int count = 0; bool self = false;
            foreach (ZDO z in snapshot)
            {
                if (z == null || !z.IsValid() || z.GetString(Plugin.TagKey, "") != tag) continue;
                count++;
                if (z.m_uid == source.m_uid) self = true; else target = z;
            }
            // A source absent from the snapshot was placed after the last scan, so the answer is
            // Updating rather than Missing.
            if (!self) return PairState.Updating;
            // Example: three pads tagged alike give count 3 and Duplicate; two give count 2, with
            // target set to the other pad.
            if (count > 2) { target = null; return PairState.Duplicate; }
            if (count < 2 || target == null) return PairState.Missing;
            return Vector3.Distance(source.GetPosition(), target.GetPosition()) <= Plugin.Range ? PairState.Ready : PairState.TooFar;
        }

        private void Reply(long sender, ZDOID sourceId, ZDOID targetId, int stateValue, int token)
        {
            // Accepts only replies from the server that carry the newest token.
            if (router == null || sender != (ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0L) || token != pending) return;
            Player p = Player.m_localPlayer;
            // Re-checks the player's state, because they may have moved during the round trip.
            if (!p || occupied == null || !occupied.Valid || occupied.Id != sourceId || occupied == blocked || !occupied.Contains(p, true) || !Eligible(p)) return;
            PairState state = (PairState)stateValue; if (state != PairState.Ready) { occupied.SetStatus(Status(state), false); return; }
            // The target must also be loaded on this client, carry the same text, lie within Range
            // and have a ready area.
            WarpPad target = WarpPad.Find(targetId); if (!target || target.GetText() != occupied.GetText() || Vector3.Distance(occupied.transform.position, target.transform.position) > Plugin.Range || !ZNetScene.instance.IsAreaReady(target.Center)) { occupied.SetStatus("Otoczenie celu nie jest jeszcze gotowe", false); return; }
            if (!PrivateArea.CheckAccess(occupied.transform.position, 0f, false, false) || !PrivateArea.CheckAccess(target.transform.position, 0f, false, false)) { occupied.SetStatus("Brak dostępu do chronionej płyty", false); return; }
            Rigidbody body = p.GetComponent<Rigidbody>(); CapsuleCollider capsule = p.GetComponent<CapsuleCollider>();
            if (!body || !capsule || MaxAltitude == null || LastGround == null || ResetGround == null) { occupied.SetStatus("Nieobsługiwana fizyka gracza", false); return; }
            Vector3 feet = target.Center + Vector3.up * 0.06f; if (!ClearDestination(p, capsule, feet, target)) { occupied.SetStatus("Miejsce docelowe jest zablokowane", false); return; }
            // Setting blocked to the target keeps the arrival pad from firing a return trip.
            occupied.SetStatus("Połączono", true); target.SetStatus("Połączono", true); blocked = target; occupied = null; cooldown = Time.time + 0.7f; p.StopDoodadControl(); AccessTools.Method(typeof(Player), "StopEmote")?.Invoke(p, null);
            // Interpolation is off while the body is moved and is restored only after
            // SyncTransforms. The altitude, ground and fall fields are overwritten with landing
            // values.
            p.SetVelocity(Vector3.zero); body.angularVelocity = Vector3.zero; var interpolation = body.interpolation; body.interpolation = RigidbodyInterpolation.None; body.position = feet; p.transform.position = feet; MaxAltitude.SetValue(p, feet.y); LastGround.SetValue(p, 1f); FallTimer?.SetValue(p, 0f); ResetGround.Invoke(p, null); InvalidateLiquid?.Invoke(p, null);
            // The ZDO position and reference position follow the player, so the network copy and
            // the area around the destination update.
            p.GetComponent<ZNetView>()?.GetZDO()?.SetPosition(feet); ZNet.instance.SetReferencePosition(feet); Physics.SyncTransforms(); body.interpolation = interpolation; ResetCloth?.Invoke(p, null);
        }

        private static bool ClearDestination(Player player, CapsuleCollider capsule, Vector3 feet, WarpPad target)
        {
            // Scales the capsule by the player's scale; the height is never less than the
            // diameter.
            Vector3 s = player.transform.lossyScale; float radius = capsule.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z)), height = Mathf.Max(capsule.height * Mathf.Abs(s.y), radius * 2f);
            // offset runs from the capsule centre to each end-sphere centre.
            Vector3 center = feet + player.transform.rotation * Vector3.Scale(capsule.center, s), offset = Vector3.up * (height * .5f - radius);
            // Any collider outside the player's own hierarchy blocks the spot.
            foreach (Collider c in Physics.OverlapCapsule(center - offset, center + offset, radius, BlockingMask, QueryTriggerInteraction.Ignore)) if (c && c.transform.root != player.transform.root) return false;
            // There must also be solid ground within 0.4 m, cast from 0.15 m above the feet, and
            // that ground must belong to the target pad.
            return Physics.Raycast(feet + Vector3.up * .15f, Vector3.down, out RaycastHit hit, .4f, SolidMask, QueryTriggerInteraction.Ignore) && hit.collider.GetComponentInParent<WarpPad>() == target;
        }
        /// <summary>
        /// Ready never arrives here, because Reply handles it first; Invalid and any unknown value
        /// fall to the default message.
        /// </summary>
        private static string Status(PairState s) { switch (s) { case PairState.NoTag: return "Ustaw nazwę pary"; case PairState.Missing: return "Brak drugiej płyty"; case PairState.Duplicate: return "Ta nazwa występuje na więcej niż dwóch płytach"; case PairState.TooFar: return "Druga płyta jest dalej niż 30 m"; case PairState.Updating: return "Serwer aktualizuje listę płyt"; default: return "Płyta niedostępna"; } }
    }
}
