/*
 * Runs a forest-mode caveman who gets out of an arrival vehicle, walks into the drive-through
 * store, takes the ordered items that are still on the shelves without paying, and walks back.
 * TryBegin plans the whole route and the pickup points once. Update then moves the walker along
 * that route each frame on the world authority. ApplyNetwork copies the authority's phase, pose
 * and stolen ids onto the other peers. ResetVisit clears all per-visit state and destroys the
 * carried copies.
 */
using System.Collections.Generic;
using System.Linq;
using Devolution.Multiplayer;
using Devolution.Player;
using Unity.Netcode;
using UnityEngine;
namespace Devolution.CarMechanic { [DisallowMultipleComponent] public sealed class CavemanRaid:MonoBehaviour { GameObject walker;CavemanWalkAnimation walkAnimation;CarMechanicArrivalVehicle vehicle;bool forest,attempted;Bounds interior;int waypoint,pickupIndex;float grabUntil; public RaidPhase Phase{get;private set;} public bool Active=>Phase!=RaidPhase.Seated; public GameObject Seated{get;private set;} public int StolenFirst{get;private set;}=-1; public int StolenSecond{get;private set;}=-1; public int StolenThird{get;private set;}=-1; public Vector3 Position=>walker?walker.transform.position:transform.position; public Quaternion Rotation=>walker?walker.transform.rotation:transform.rotation; readonly List<Vector3> path=new List<Vector3>(); readonly List<(int waypoint,int item)> pickups=new List<(int,int)>(); int firstTarget=-1,secondTarget=-1,thirdTarget=-1; readonly Dictionary<int,GameObject> carried=new Dictionary<int,GameObject>(); public void SetForest(bool enabled) { forest=enabled; if(enabled&&Seated==null){vehicle=GetComponent<CarMechanicArrivalVehicle>();Seated=Instantiate(Resources.Load<GameObject>("Cavemen/Seated"),transform);Seated.name="Caveman driver";Seated.transform.localPosition=new Vector3(-.48f,.64f,.34f);Seated.transform.localRotation=Quaternion.identity;var head=new GameObject("Head");head.transform.SetParent(Seated.transform,false);head.transform.localPosition=new Vector3(0,.88f,0);walker=Instantiate(Resources.Load<GameObject>("Cavemen/Standing"),transform);walker.name="Caveman shopper";Devolution.Combat.CombatHitbox.Attach(walker.transform,new Vector3(0,.9f,0),new Vector3(.65f,1.7f,.5f),vehicle,null);walkAnimation=walker.GetComponent<CavemanWalkAnimation>();}ShowPose(); }
/// <summary>
/// The seated model shows only in the Seated phase and the walker only while a raid is active.
/// ResetVisit(false) keeps attempted set, so the same visit cannot start a second raid.
/// </summary>
void ShowPose(){if(Seated)Seated.SetActive(forest&&!Active);if(walker)walker.SetActive(forest&&Active);} public void ResetVisit(bool newVisit=true){if(newVisit)attempted=false;Phase=RaidPhase.Seated;path.Clear();pickups.Clear();waypoint=pickupIndex=0;StolenFirst=StolenSecond=StolenThird=firstTarget=secondTarget=thirdTarget=-1;grabUntil=0;foreach(var item in carried.Values)if(item)Destroy(item);carried.Clear();ShowPose();} void OnDisable(){ResetVisit();}
 /// <summary>
 /// attempted is set before the later checks, so a setup that fails is not retried until
 /// ResetVisit(true).
 /// </summary>
 internal bool TryBegin() { if(!MultiplayerSession.WorldAuthority||!forest||Active||attempted||vehicle==null||!(vehicle.IsAtWindow||vehicle.IsArriving))return false; attempted=true; var world=WorldSync.Instance; var store=GameObject.Find("Drive Through Store"); if(world==null||store==null)return false;
  Renderer[] renderers=store.GetComponentsInChildren<Renderer>(); var floor=renderers.FirstOrDefault(r=>r.name=="Interior_Floor_Walkable"); var windowFrame=renderers.FirstOrDefault(r=>r.name=="EmployeeDoor_Frame_Top"); if(floor==null||windowFrame==null)return false;
  // The floor bounds are raised 1.4 and given a height of 3, so the box runs from 0.1 below the
  // floor's centre to 2.9 above it. Stock is searched for and taken only inside this box.
  interior=floor.bounds;interior.center+=Vector3.up*1.4f;interior.size=new Vector3(interior.size.x,3,interior.size.z);
  var order=vehicle.Order;
  // Find returns the first matching world item index, or -1 if there is none. A target stays -1
  // when the item is already held or was not ordered.
  int Find(ProductKind kind)=>System.Array.FindIndex(world.Items,i=>world.IsAvailableShopStock(world.IdOf(i.Object),kind,interior));firstTarget=order.HasFirstItem?-1:Find(order.FirstItem);secondTarget=order.SecondItem==ProductKind.None||order.HasSecondItem?-1:Find(order.SecondItem);thirdTarget=order.ThirdItem==ProductKind.None||order.HasThirdItem?-1:Find(order.ThirdItem);
  // The raid is dropped if any item the order still needs has no stock to take.
  if((!order.HasFirstItem&&firstTarget<0)||(order.SecondItem!=ProductKind.None&&!order.HasSecondItem&&secondTarget<0)||(order.ThirdItem!=ProductKind.None&&!order.HasThirdItem&&thirdTarget<0))return false;
  // Entry is a point beside the vehicle at the height of the floor's top.
  var entry=transform.TransformPoint(new Vector3(1.5f,0,0.34f));entry.y=floor.bounds.max.y;var grid=new CavemanShopPath(interior,entry);if(!grid.Clear(entry))return false;
  // Queue is 1.2 behind the window frame's centre on z, and exit is 2.2 ahead of the queue. The
  // route is entry, queue, exit, each item, exit, queue, entry.
  var queue=new Vector3(windowFrame.bounds.center.x,entry.y,windowFrame.bounds.center.z-1.2f);var exit=queue+Vector3.forward*2.2f;path.Clear();pickups.Clear();path.Add(entry);
  // Each leg starts at the last stored point, so its first point is skipped to avoid a duplicate.
  bool Move(Vector3 target,float reach=.22f){var found=grid.Find(path[path.Count-1],target,reach);if(found==null)return false;path.AddRange(found.Skip(1));return true;}
  if(!Move(queue,.22f)||!Move(exit,.22f))return false;
  // Items only need to be reached within 0.85. A pickup is tied to the last waypoint of its leg.
  int[]targets={firstTarget,secondTarget,thirdTarget};foreach(int index in targets)if(index>=0){var target=world.Items[index].Object.transform.position;if(!Move(target,.85f))return false;pickups.Add((path.Count-1,index));}
  // The walker starts on path[0], so movement begins at waypoint 1.
  if(!Move(exit,.22f)||!Move(queue,.22f)||!Move(entry,.22f))return false;path.Add(entry);walker.transform.SetPositionAndRotation(entry,transform.rotation);waypoint=1;pickupIndex=0;grabUntil=0;vehicle.PauseForRaid();Phase=RaidPhase.Entering;ShowPose();return true; }
 /// <summary>
 /// The walker moves 3.6 units a second and counts as arrived within 0.015. Reaching the end of the
 /// route seats the caveman again and sends the vehicle off.
 /// </summary>
 void Update() { if(!MultiplayerSession.WorldAuthority||!Active)return; if(WorldSync.Instance==null||!WorldSync.Instance.Day.IsOpen){ResetVisit();return;} if(Time.time<grabUntil){walkAnimation.SetMotion(false,carried.Count>0);return;} if(waypoint>=path.Count){ResetVisit(false);vehicle.BeginDeparture();return;} var target=path[waypoint];var step=target-walker.transform.position;Phase=pickupIndex==pickups.Count?RaidPhase.Returning:RaidPhase.Entering;walkAnimation.SetMotion(step.sqrMagnitude>.000001f,carried.Count>0);if(step.sqrMagnitude>.001f)walker.transform.rotation=Quaternion.Slerp(walker.transform.rotation,Quaternion.LookRotation(step),Time.deltaTime*14);walker.transform.position=Vector3.MoveTowards(walker.transform.position,target,3.6f*Time.deltaTime);if(Vector3.Distance(walker.transform.position,target)>.015f)return;
  // The loop handles several pickups that share one waypoint. A failed steal records nothing, but
  // the 0.45 s pause still applies.
  while(pickupIndex<pickups.Count&&waypoint>=pickups[pickupIndex].waypoint){Phase=RaidPhase.Collecting;int id=pickups[pickupIndex++].item;var world=WorldSync.Instance;ProductKind kind=world.Items[id].Object.Kind;if(world.TryStealShopStock(id,kind,interior)){vehicle.Order.TakeWithoutPaying(kind);if(id==firstTarget)StolenFirst=id;else if(id==secondTarget)StolenSecond=id;else StolenThird=id;ShowCarried(id);}grabUntil=Time.time+.45f;walkAnimation.SetMotion(false,carried.Count>0);} if(Time.time>=grabUntil)Phase=pickupIndex==pickups.Count?RaidPhase.Returning:RaidPhase.Entering;waypoint++; }
/// <summary>
/// The copy is for display only: its behaviours, colliders and rigidbodies are removed. The first
/// copy is held at left hand height, the second on the right, and the third centred at 1.1. Ids
/// that are negative, out of range or already carried are ignored.
/// </summary>
void ShowCarried(int id){var world=WorldSync.Instance;if(id<0||world==null||id>=world.Items.Length||carried.ContainsKey(id))return;var source=world.Items[id].Object.gameObject;var copy=Instantiate(source,walker.transform);foreach(var behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))Destroy(behaviour);foreach(var collider in copy.GetComponentsInChildren<Collider>(true)){collider.enabled=false;Destroy(collider);}foreach(var body in copy.GetComponentsInChildren<Rigidbody>(true))Destroy(body);copy.SetActive(true);copy.transform.localPosition=new Vector3(carried.Count==0?-.22f:carried.Count==1?.22f:0,carried.Count==2?1.1f:.85f,.3f);copy.transform.localRotation=Quaternion.identity;carried[id]=copy;}
 /// <summary>
 /// A phase of 0 means Seated. The walk animation plays only if the position changed and the
 /// caveman is not collecting.
 /// </summary>
 public void ApplyNetwork(ArrivalState state) { if(MultiplayerSession.WorldAuthority)return;if(state.RaidPhase==0){if(Active)ResetVisit();return;} if(!forest||walker==null)return;Phase=(RaidPhase)state.RaidPhase;bool moved=(state.RaiderPosition-walker.transform.position).sqrMagnitude>.000001f;walker.transform.SetPositionAndRotation(state.RaiderPosition,state.RaiderRotation);StolenFirst=state.StolenFirst;StolenSecond=state.StolenSecond;StolenThird=state.StolenThird;ShowCarried(StolenFirst);ShowCarried(StolenSecond);ShowCarried(StolenThird);ShowPose();walkAnimation.SetMotion(moved&&Phase!=RaidPhase.Collecting,carried.Count>0);}
 /// <summary>
 /// The byte values are the numbers sent in ArrivalState.RaidPhase.
 /// </summary>
 public enum RaidPhase:byte{Seated,Entering,Collecting,Returning} }}
