/*
 * Plays a seeded, self-contained explosion at a point. Spawn creates a host object, and Build
 * fills it with 38 child puffs sharing one faceted mesh and six runtime materials, plus a point
 * light and sometimes a synthesized sound. All randomness comes from one System.Random seeded with
 * the given seed, so the same seed reproduces the same layout and sound. Because age is the only
 * changing state and Render derives every puff's visibility, position and scale from it, the
 * elapsed argument can start the effect partway through. The host destroys itself after 2.8 s, and
 * OnDestroy frees the mesh, clip and materials it created.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Devolution.Effects
{
/// <summary>Cartoon, flat-faceted explosion for traffic vehicles, played locally.</summary>
public sealed class LowPolyTrafficExplosion : MonoBehaviour
{
/// <summary>
/// Delay is the age at which the puff appears; Direction, Speed and Size fix its path and size for
/// its whole life.
/// </summary>
struct Puff { public Transform Transform; public Vector3 Direction; public float Size, Speed, Delay; public bool Smoke; }
Puff[] puffs;
Material[] materials;
Mesh mesh;
AudioClip sound;
Light flash;
float age;

public static void Spawn(Vector3 position, int seed, float elapsed = 0)
{
if (elapsed > 2.5f) return;
var go = new GameObject("Low-poly traffic explosion (local)") { transform = { position = position } };
go.AddComponent<LowPolyTrafficExplosion>().Build(seed, elapsed);
}

void Build(int seed, float elapsed)
{
age = elapsed;
mesh = MakeMesh();
var shader = Shader.Find("Universal Render Pipeline/Lit");
materials = new Material[6];
// The first three colours are fire and the last three are smoke greys; only the fire materials get
// emission.
Color[] colors = { new(1, .88f, .18f), new(1, .36f, .025f), new(.9f, .12f, .015f), new(.17f, .18f, .2f), new(.27f, .28f, .3f), new(.4f, .4f, .42f) };
for (var i = 0; i < materials.Length; i++)
{
materials[i] = new Material(shader) { name = "Crash puff " + i };
materials[i].SetColor("_BaseColor", colors[i]);
materials[i].SetFloat("_Smoothness", 0);
if (i < 3)
{
materials[i].EnableKeyword("_EMISSION");
materials[i].SetColor("_EmissionColor", colors[i] * 1.3f);
}
}
var random = new System.Random(seed);
puffs = new Puff[38];
for (var i = 0; i < puffs.Length; i++)
{
// Indices 0 to 16 are 17 fire shards, and indices 17 to 37 are 21 smoke puffs.
var smoke = i >= 17;
var go = new GameObject(smoke ? "Faceted smoke" : "Fire shard");
go.transform.SetParent(transform, false);
go.AddComponent<MeshFilter>().sharedMesh = mesh;
var renderer = go.AddComponent<MeshRenderer>();
// The upper bound of Next is exclusive, so smoke picks materials 3 to 5 and fire picks 0 to 2.
renderer.sharedMaterial = materials[smoke ? random.Next(3, 6) : random.Next(0, 3)];
renderer.shadowCastingMode = ShadowCastingMode.Off;
go.transform.localRotation = Quaternion.Euler(Range(0, 360), Range(0, 360), Range(0, 360));
puffs[i] = new Puff
{
Transform = go.transform,
Smoke = smoke,
Direction = new Vector3(Range(-1, 1), Range(.05f, 1), Range(-1, 1)).normalized,
Size = smoke ? Range(.6f, 1.4f) : Range(.5f, 1.6f),
Speed = smoke ? Range(1, 2.8f) : Range(4, 10),
Delay = smoke ? Range(.06f, .25f) : Range(0, .035f)
};
}
flash = this.gameObject.AddComponent<Light>();
flash.color = new Color(1, .5f, .12f);
flash.range = 13;
flash.shadows = LightShadows.None;
// Sound plays only for effects starting within 0.3 s, and is skipped when there is no graphics
// device.
if (elapsed < .3f && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
{
sound = MakeSound(seed);
var source = this.gameObject.AddComponent<AudioSource>();
source.spatialBlend = .85f;
source.minDistance = 8;
source.maxDistance = 90;
source.rolloffMode = AudioRolloffMode.Linear;
source.volume = .65f;
source.clip = sound;
source.Play();
}
Render();

// This captures random, so the order of calls above fixes which values each seed produces.
float Range(float lo, float hi) => Mathf.Lerp(lo, hi, (float)random.NextDouble());
}

void Update()
{
age += Time.deltaTime;
Render();
if (age > 2.8f) Destroy(gameObject);
}

void Render()
{
// The flash falls linearly from 12 to 0 over 0.18 s; at age 0.09 it is 6.
flash.intensity = 12 * Mathf.Max(0, 1 - age / .18f);
foreach (var puff in puffs)
{
var life = age - puff.Delay;
var duration = puff.Smoke ? 2.5f : .5f;
puff.Transform.gameObject.SetActive(life >= 0 && life < duration);
if (life < 0 || life >= duration) continue;
// Fire eases out toward 40% of Speed (at life 0.5 it has covered about 97% of that), while smoke
// drifts linearly and also rises 0.8 units per second.
var travel = puff.Smoke ? life * puff.Speed : (1 - Mathf.Exp(-life * 7)) * puff.Speed * .4f;
puff.Transform.localPosition = puff.Direction * travel + Vector3.up * (puff.Smoke ? life * .8f : 0);
// Fire scale is 0 at birth, peaks at 1 when life is 0.125 (sqrt 0.25 = 0.5), and returns to 0 at
// 0.5. Smoke grows steadily and shrinks to nothing over its last 0.65 s.
var scale = puff.Smoke ? (1 + life * .8f) * Mathf.Clamp01((duration - life) / .65f) : Mathf.Sin(Mathf.PI * Mathf.Sqrt(life / duration));
puff.Transform.localScale = Vector3.one * puff.Size * scale;
}
}

static Mesh MakeMesh()
{
var phi = (1 + Mathf.Sqrt(5)) / 2;
Vector3[] points = { new(-1,phi,0), new(1,phi,0), new(-1,-phi,0), new(1,-phi,0), new(0,-1,phi), new(0,1,phi), new(0,-1,-phi), new(0,1,-phi), new(phi,0,-1), new(phi,0,1), new(-phi,0,-1), new(-phi,0,1) };
int[] faces = { 0,11,5, 0,5,1, 0,1,7, 0,7,10, 0,10,11, 1,5,9, 5,11,4, 11,10,2, 10,7,6, 7,1,8, 3,9,4, 3,4,2, 3,2,6, 3,6,8, 3,8,9, 4,9,5, 2,4,11, 6,2,10, 8,6,7, 9,8,1 };
// Each of the 20 triangles gets its own three vertices (60 in all), so RecalculateNormals gives
// flat facets instead of smooth shading.
var vertices = new Vector3[faces.Length];
var triangles = new int[faces.Length];
for (var i = 0; i < faces.Length; i++) { vertices[i] = points[faces[i]].normalized; triangles[i] = i; }
var mesh = new Mesh { name = "Flat icosahedron explosion", vertices = vertices, triangles = triangles };
mesh.RecalculateNormals();
mesh.RecalculateBounds();
return mesh;
}

static AudioClip MakeSound(int seed)
{
var random = new System.Random(seed);
const int rate = 44100;
// The buffer holds 44100 samples but the clip is created at 22050 Hz, so it lasts 2 s, and t runs
// in seconds from 0 to 2.
var data = new float[rate];
float smoothed = 0;
for (var i = 0; i < data.Length; i++)
{
var t = i / (float)(rate / 2);
var noise = (float)random.NextDouble() * 2 - 1;
// This one-pole low-pass turns white noise into a rumble.
smoothed = Mathf.Lerp(smoothed, noise, .13f);
// The boom adds a sine that sweeps from 75 Hz down to 55 Hz by t = 1, and the whole term decays as
// e^(-6t).
var boom = (smoothed * 1.8f + Mathf.Sin(t * 2 * Mathf.PI * (75 - 20 * Mathf.Min(t, 1))) * .3f) * Mathf.Exp(-t * 6);
var crack = noise * .12f * Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / 1.7f)) * Mathf.Exp(-t);
// The first 1/300 s ramps in from silence, and peaks are clamped to ±0.85.
data[i] = Mathf.Clamp(boom + crack, -.85f, .85f) * Mathf.Clamp01(t * 300);
}
var clip = AudioClip.Create("Cartoon boom and launch", data.Length, 1, rate / 2, false);
clip.SetData(data, 0);
return clip;
}

void OnDestroy()
{
if (mesh != null) Destroy(mesh);
if (sound != null) Destroy(sound);
if (materials != null) foreach (var material in materials) if (material != null) Destroy(material);
}
}
}
