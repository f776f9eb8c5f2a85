/*
 * Rings a doorbell when the watched camera passes through the doorway between three named frame
 * pieces inside the "Drive Through Store" object. Start derives a flat rectangle from the frames'
 * world bounds and builds a 3D audio source at the top frame; it disables the component if any
 * frame or the clip is missing. Each LateUpdate picks the local networked player's view camera, or
 * the main camera when there is no session. It rings when the segment from last frame's position
 * to this frame's passes through that rectangle.
 */
using Devolution.Multiplayer;
using System.Linq;
using UnityEngine;

namespace Devolution.Effects
{
/// <summary>Plays a doorbell when the local player walks through the employees-only doorway in Drive Through Store.</summary>
[DisallowMultipleComponent]
public sealed class EmployeeDoorbell : MonoBehaviour
{
AudioSource source;
AudioClip clip;
Bounds opening;
Transform trackedPlayer;
Vector3 previousPosition;

void Start()
{
var store = GameObject.Find("Drive Through Store");
var frames = store != null ? store.GetComponentsInChildren<Renderer>() : null;
var top = frames?.FirstOrDefault(r => r.name == "EmployeeDoor_Frame_Top");
var left = frames?.FirstOrDefault(r => r.name == "EmployeeDoor_Frame_Left");
var right = frames?.FirstOrDefault(r => r.name == "EmployeeDoor_Frame_Right");
clip = WorldAudioClips.Load()?.doorbell;
if (top == null || left == null || right == null || clip == null) { enabled = false; return; }
// The frame with the smaller world x becomes the outer one, so the opening always runs from lower
// to higher x whichever way the pieces are named.
var outerFrame = left.bounds.center.x < right.bounds.center.x ? left : right;
var innerFrame = ReferenceEquals(outerFrame, left) ? right : left;
// The box has zero depth, lying in the plane of the top frame's centre z; its height runs from the
// lower side frame's bottom up to the underside of the top frame.
opening.SetMinMax(new(outerFrame.bounds.max.x, Mathf.Min(left.bounds.min.y, right.bounds.min.y), top.bounds.center.z), new(innerFrame.bounds.min.x, top.bounds.min.y, top.bounds.center.z));
var go = new GameObject("Employee doorbell");
go.transform.SetParent(transform, false);
go.transform.position = top.bounds.center;
source = go.AddComponent<AudioSource>();
source.playOnAwake = false;
source.spatialBlend = 1;
source.dopplerLevel = 0;
source.rolloffMode = AudioRolloffMode.Linear;
source.minDistance = 3;
source.maxDistance = 18;
source.volume = 0.125f;
source.priority = 80;
}

void LateUpdate()
{
var session = MultiplayerSession.Instance;
var player = NetworkPlayer.Local != null ? NetworkPlayer.Local.ViewCamera.transform : session == null && Camera.main != null ? Camera.main.transform : null;
// Clearing trackedPlayer makes the next valid frame only record a position, so it cannot ring.
if ((session != null && !session.InGame) || player == null) { trackedPlayer = null; if (source.isPlaying) source.Stop(); return; }
var position = player.position;
// Comparing with trackedPlayer stops a camera switch from pairing the new camera's position with
// the old one's.
if (trackedPlayer == player && CrossedOpening(previousPosition, position, opening)) source.PlayOneShot(clip);
trackedPlayer = player;
previousPosition = position;
}

internal static bool CrossedOpening(Vector3 from, Vector3 to, Bounds doorway)
{
// Steps longer than 3 units (squared 9), such as a respawn, are ignored, and both points must lie
// on opposite sides of the plane; equal z counts as the same side, so the division below never
// divides by zero.
if ((to - from).sqrMagnitude > 9 || from.z < doorway.center.z == to.z < doorway.center.z) return false;
// Fraction of the step at which the plane is reached; for example, from.z 1, to.z 3 and plane z 2
// give 0.5.
var amount = (doorway.center.z - from.z) / (to.z - from.z);
var intersection = Vector3.Lerp(from, to, amount);
return intersection.x >= doorway.min.x && intersection.x <= doorway.max.x && intersection.y >= doorway.min.y && intersection.y <= doorway.max.y;
}

/// <summary>
/// Start disables the component before creating the source, so source can still be null here.
/// </summary>
void OnDisable() { trackedPlayer = null; if (source != null) source.Stop(); }
}
}
