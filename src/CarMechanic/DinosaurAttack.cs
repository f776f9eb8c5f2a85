/*
 * Turns a vehicle's dinosaur occupant into a walking NavMesh attacker and keeps peers in step with
 * it. Only the world authority runs the behaviour. TryBegin spawns the actor beside the car, and
 * Update hunts the nearest eligible player and strikes. When no target remains, it walks back to
 * JumpEnd, reseats and lets the car depart. CaptureNetwork and ApplyNetwork copy the phase, server
 * timestamps and pose to other peers, and LateUpdate replays the animation from those timestamps
 * everywhere. DinosaurCatalog holds per-species tables and seeded product and paint choices.
 */
using System;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
namespace Devolution.CarMechanic
{
/// <summary>
/// The phases travel as bytes through CaptureNetwork and ApplyNetwork: Seated=0, Chasing=2,
/// Attacking=3, Dead=4, Returning=5. Renumbering them changes what peers decode.
/// </summary>
public sealed class DinosaurAttack:MonoBehaviour{public enum AttackPhase:byte{Seated,Chasing=2,Attacking,Dead,Returning}
/// <summary>
/// ulong.MaxValue means no target.
/// </summary>
public ulong TargetId{get;private set;}=ulong.MaxValue;CarMechanicArrivalVehicle vehicle;Devolution.Combat.HighwayOccupant traffic;DinosaurVehiclePresentation presentation;
/// <summary>
/// species is the index the current actor was built for, and -1 makes the first EnsureActor build
/// one. nextPath and nextStrike are local Time.time deadlines, unlike the server-clock PhaseAt and
/// StrikeAt.
/// </summary>
GameObject actor;DinosaurMotion motion;NavMeshAgent agent;int species=-1;float nextPath,nextStrike;bool strikePending,attackFinished;
public AttackPhase Phase{get;private set;}public bool Active=>Phase!=AttackPhase.Seated;public int Hits{get;private set;}public Vector3 Position=>actor!=null?actor.transform.position:transform.position;
public Quaternion Rotation=>actor!=null?actor.transform.rotation:transform.rotation;public double PhaseAt{get;private set;}public double StrikeAt{get;private set;}public Vector3 JumpStart{get;private set;}public Vector3 JumpEnd{get;private set;}
/// <summary>
/// StoppingDistance sits 0.35 inside Reach, so the agent halts within strike range, for example at
/// 7.65 when Reach is 8.
/// </summary>
public DinosaurMotion Motion=>motion;public bool OnNavMesh=>agent!=null&&agent.enabled&&agent.isOnNavMesh;public float Reach=>DinosaurCatalog.AttackDistances[Species];public float StoppingDistance=>Reach-.35F;
float ChaseSpeed=>species==4?7F:species==5?4.8F:5.8F;
/// <summary>
/// These read the vehicle when present, otherwise the traffic occupant, whose Style minus 6 gives
/// the species index.
/// </summary>
int Species=>vehicle!=null?vehicle.DinosaurSpecies:traffic.Style-6;bool IsDinosaur=>vehicle!=null?vehicle.IsDinosaur:traffic!=null&&traffic.Style>=6;int Health=>vehicle!=null?vehicle.DriverHealth:traffic.Health;
/// <summary>
/// Clock dereferences the session without null checks, so it is only read where SessionRunning
/// holds.
/// </summary>
bool SessionRunning{get{var s=Devolution.Multiplayer.MultiplayerSession.Instance;return s!=null&&s.Manager!=null&&s.Manager.IsListening&&!s.Manager.ShutdownInProgress&&s.World!=null;}}double Clock=>Devolution.Multiplayer.MultiplayerSession.Instance.Manager.ServerTime.Time;
void Awake(){vehicle=GetComponent<CarMechanicArrivalVehicle>();traffic=GetComponent<Devolution.Combat.HighwayOccupant>();}
void PauseCar(){if(vehicle!=null){vehicle.PauseForRaid();return;}traffic.PauseForAttack();}void Depart(){if(vehicle!=null)vehicle.BeginDeparture();}
/// <summary>
/// Resetting nextPath makes ReturnToCar set its destination at once. The 0.45 stopping distance
/// lies below ReturnToCar's 0.75 arrival radius, so arrival can trigger.
/// </summary>
void BeginReturn(){TargetId=ulong.MaxValue;strikePending=false;nextPath=0;agent.stoppingDistance=.45F;agent.isStopped=false;agent.speed=ChaseSpeed;SetPhase(AttackPhase.Returning);ReturnToCar();}
/// <summary>
/// The shooter only has to be eligible. Target then picks the nearest eligible player, which may be
/// someone else. A seated dinosaur must first succeed in TryBegin.
/// </summary>
public void Provoke(Devolution.Multiplayer.NetworkPlayer shooter){
 if(!Devolution.Multiplayer.MultiplayerSession.WorldAuthority||!IsDinosaur||Health<=0||!Eligible(shooter))return;
 if(Phase==AttackPhase.Chasing||Phase==AttackPhase.Attacking)return;attackFinished=false;if(!Active&&!TryBegin())return;
 if(!OnNavMesh)return;Target();strikePending=false;nextPath=0;agent.stoppingDistance=StoppingDistance;agent.isStopped=false;SetPhase(AttackPhase.Chasing);
}
void EnsureActor(){
 presentation=GetComponent<DinosaurVehiclePresentation>();
 // The old actor is deactivated before Destroy because Destroy takes effect at the end of the
 // frame.
 if(actor!=null&&species==Species)return;if(actor!=null){actor.SetActive(false);Destroy(actor);}species=Species;
 actor=Instantiate(Resources.Load<GameObject>("Dinosaurs/Walking/"+DinosaurCatalog.Names[species]),transform);actor.name="Dinosaur attacker";actor.SetActive(false);
 motion=actor.GetComponent<DinosaurMotion>();
 // The agent starts disabled because it may only be enabled once TryBegin has placed the actor on
 // the NavMesh.
 agent=actor.AddComponent<NavMeshAgent>();agent.enabled=false;agent.radius=species==4?.44F:1.25F;agent.height=species==4?2.2F:3.3F;agent.speed=ChaseSpeed;agent.acceleration=14;agent.angularSpeed=240;agent.stoppingDistance=StoppingDistance;
 Devolution.Combat.CombatHitbox.BindDinosaur(actor.transform,vehicle,traffic);
}
/// <summary>
/// The seated passenger shows only while inactive, the walking actor only while active and the
/// destroyed look only when dead, all gated by IsDinosaur.
/// </summary>
void Show(){
 if(presentation==null)presentation=GetComponent<DinosaurVehiclePresentation>();
 if(presentation!=null&&presentation.Passenger!=null)presentation.Passenger.gameObject.SetActive(IsDinosaur&&!Active);
 if(actor!=null)actor.SetActive(IsDinosaur&&Active);
 presentation?.SetDestroyed(IsDinosaur&&Phase==AttackPhase.Dead);
}

public void ResetVisit(){
 if(vehicle==null)vehicle=GetComponent<CarMechanicArrivalVehicle>();
 if(agent!=null)agent.enabled=false;
 Phase=AttackPhase.Seated;PhaseAt=StrikeAt=0;TargetId=ulong.MaxValue;Hits=0;nextPath=nextStrike=0;strikePending=attackFinished=false;
 // Passing true also re-enables colliders on inactive children, undoing Die.
 if(actor!=null)foreach(var collider in actor.GetComponentsInChildren<Collider>(true))collider.enabled=true;
 Show();
}
void OnDisable(){ResetVisit();}
/// <summary>
/// attackFinished blocks a second attack after the dinosaur has returned, until ResetVisit clears
/// it.
/// </summary>
internal bool TryBegin(){
 if(!Devolution.Multiplayer.MultiplayerSession.WorldAuthority||!IsDinosaur||Active||attackFinished||Health<=0)return false;
 EnsureActor();var navigation=DinosaurNavigation.ForWorld();Vector3 candidate=transform.TransformPoint(new Vector3(species==4?2F:3.8F,0,0));
 // The first try is a point 3.8 to the car's local right (2 for species 4) within 5. The fallback
 // is the car's own position within 10.
 if(!navigation.Sample(candidate,species,out var safe)&&!navigation.Sample(transform.position,species,out safe,10))return false;
 JumpStart=transform.position;JumpEnd=safe;
 // The agent type is set before enabling, and the actor is placed first so the agent starts near
 // the sampled point.
 actor.transform.SetPositionAndRotation(safe,transform.rotation);actor.SetActive(true);agent.agentTypeID=navigation.AgentType(species);agent.enabled=true;
 // If Warp fails, Phase is still Seated, so Show hides the actor again.
 if(!agent.Warp(safe)){agent.enabled=false;Show();return false;}agent.stoppingDistance=StoppingDistance;agent.isStopped=false;
 SetPhase(AttackPhase.Chasing);nextPath=0;Show();PauseCar();return true;
}
/// <summary>
/// PhaseAt is stamped only on a real change, so calling SetPhase(Chasing) every frame does not
/// restart the animation clock.
/// </summary>
void SetPhase(AttackPhase value){if(Phase==value)return;Phase=value;PhaseAt=Clock;}
static bool Eligible(Devolution.Multiplayer.NetworkPlayer p)=>p!=null&&p.IsSpawned&&!p.KnockedDown.Value&&p.Health.Value>0;
Devolution.Multiplayer.NetworkPlayer Target(){
 Devolution.Multiplayer.NetworkPlayer selected=null;float best=float.PositiveInfinity;
 // Squared distance avoids a square root. Ties go to the lower OwnerClientId, so the choice does
 // not depend on dictionary order.
 foreach(var player in Devolution.Multiplayer.NetworkPlayer.Players.Values)if(Eligible(player)){float d=(player.transform.position-Position).sqrMagnitude;if(d<best||(d==best&&(selected==null||player.OwnerClientId<selected.OwnerClientId))){best=d;selected=player;}}
 TargetId=selected!=null?selected.OwnerClientId:ulong.MaxValue;return selected;
}
bool InReach(Devolution.Multiplayer.NetworkPlayer player){
 // Example with Reach 8: a player 7 units away horizontally and 1.5 units up passes, while one 2.5
 // units up fails.
 Vector3 offset=player.transform.position-Position;if(Vector3.ProjectOnPlane(offset,Vector3.up).magnitude>Reach||Mathf.Abs(offset.y)>2F)return false;
 Vector3 eye=Position+Vector3.up*(species==4?.6F:1.45F),target=player.EyePosition;
 // The ray runs from eye height to the player's eye. Hits on the car hierarchy, which includes the
 // actor, or on the player are ignored, and any other hit blocks the strike.
 foreach(var hit in Physics.RaycastAll(eye,(target-eye).normalized,Vector3.Distance(eye,target),Devolution.Effects.TrafficCrashPresentation.GameplayMask,QueryTriggerInteraction.Ignore))
   if(!hit.transform.IsChildOf(transform)&&!hit.transform.IsChildOf(player.transform))return false;
 return true;
}
void Update(){
 if(!SessionRunning){if(Active)ResetVisit();return;}
 if(!Devolution.Multiplayer.MultiplayerSession.WorldAuthority||!Active)return;
 // Leaving map 2 or a closed Day cancels the whole attack.
 if(Devolution.Multiplayer.WorldSync.Instance.CurrentMap!=2||!Devolution.Multiplayer.WorldSync.Instance.Day.IsOpen){ResetVisit();return;}
 // Corpses are retired after CorpseLifetime on the server clock, and only vehicle-backed ones.
 if(Phase==AttackPhase.Dead){if(Clock-PhaseAt>motion.CorpseLifetime&&vehicle!=null)vehicle.RetireDinosaur();return;}if(!OnNavMesh)return;
 if(Phase==AttackPhase.Returning){ReturnToCar();return;}
 ulong previous=TargetId;var target=Target();
 // A new target cancels any strike aimed at the previous one.
 if(target==null){BeginReturn();return;}if(TargetId!=previous){strikePending=false;nextPath=0;SetPhase(AttackPhase.Chasing);}
 bool inReach=InReach(target);float measured=Vector3.ProjectOnPlane(target.transform.position-Position,Vector3.up).magnitude;
 // Speed eases down on approach: with Reach 8, a distance of 10 gives 4.5, and 8.2 gives 0.9,
 // clamped to between 0.5 and ChaseSpeed.
 agent.speed=Mathf.Clamp((measured-Reach)*2F+.5F,.5F,ChaseSpeed);
 // Damage lands 45% of the way into the attack clip and is rechecked against eligibility and
 // reach, so moving away in time avoids it. Species 0 gives up once its hit downs the target.
 if(strikePending&&Clock-StrikeAt>=motion.attack.length*.45F){
  strikePending=false;if(Eligible(target)&&InReach(target)){int damage=species==0?45:species==5?60:species==4?25:35;if(target.TakeCombatDamage(damage,(target.transform.position-Position).normalized)){Hits++;if(species==0&&!Eligible(target)){BeginReturn();return;}}}
 }
 // Movement and turning stay frozen until the attack clip has finished.
 if(Phase==AttackPhase.Attacking&&Clock-StrikeAt<motion.attack.length)return;
 agent.isStopped=inReach;
 if(inReach){
  agent.velocity=Vector3.zero;Vector3 direction=Vector3.ProjectOnPlane(target.transform.position-Position,Vector3.up);
  if(direction.sqrMagnitude>.01F)actor.transform.rotation=Quaternion.LookRotation(direction);
  // The strike cooldown is at least 1.1 seconds, or the clip length plus 0.2 if that is longer.
  if(Time.time>=nextStrike){StrikeAt=Clock;nextStrike=Time.time+Mathf.Max(1.1F,motion.attack.length+.2F);strikePending=true;SetPhase(AttackPhase.Attacking);}
  return;
 }
 // Repathing happens at most every 0.35 seconds. If the target's position cannot be sampled within
 // 12, the previous destination stays.
 SetPhase(AttackPhase.Chasing);if(Time.time<nextPath)return;nextPath=Time.time+.35F;if(DinosaurNavigation.ForWorld().Sample(target.transform.position,species,out var destination,12F))agent.SetDestination(destination);
}
void ReturnToCar(){
 // Arrival within 0.75 of JumpEnd reseats the dinosaur, and attackFinished stops TryBegin from
 // starting again.
 if(Vector3.Distance(Position,JumpEnd)<=.75F){agent.enabled=false;strikePending=false;attackFinished=true;SetPhase(AttackPhase.Seated);Show();Depart();return;}
 if(Time.time<nextPath)return;nextPath=Time.time+.35F;agent.isStopped=false;agent.SetDestination(JumpEnd);
}
void LateUpdate(){
 if(!SessionRunning||!Active||motion==null)return;
 // Returning plays Run. Attack time counts from StrikeAt, so each strike replays its clip from the
 // start.
 string state=Phase==AttackPhase.Attacking?"Attack":Phase==AttackPhase.Dead?"Death":"Run";
 if(Phase==AttackPhase.Chasing&&TargetId==ulong.MaxValue)state="Idle";
 motion.Sample(state,Clock-(Phase==AttackPhase.Attacking?StrikeAt:PhaseAt));
}
public void Die(){
 // A dinosaur killed while seated first gets its actor placed at the car.
 EnsureActor();if(!Active)actor.transform.SetPositionAndRotation(transform.position,transform.rotation);
 if(agent!=null)agent.enabled=false;strikePending=false;TargetId=ulong.MaxValue;SetPhase(AttackPhase.Dead);Show();
 foreach(var collider in actor.GetComponentsInChildren<Collider>())collider.enabled=false;PauseCar();
}
public DinosaurAttackState CaptureNetwork()=>new DinosaurAttackState{DinosaurPhase=(byte)Phase,DinosaurPosition=Position,DinosaurRotation=Rotation,DinosaurPhaseAt=PhaseAt,DinosaurStrikeAt=StrikeAt,DinosaurTarget=TargetId,DinosaurHits=Hits,DinosaurJumpStart=JumpStart,DinosaurJumpEnd=JumpEnd};
public void ApplyNetwork(Devolution.Multiplayer.ArrivalState state)=>ApplyNetwork(new DinosaurAttackState{DinosaurPhase=state.DinosaurPhase,DinosaurPosition=state.DinosaurPosition,DinosaurRotation=state.DinosaurRotation,DinosaurPhaseAt=state.DinosaurPhaseAt,DinosaurStrikeAt=state.DinosaurStrikeAt,DinosaurTarget=state.DinosaurTarget,DinosaurHits=state.DinosaurHits,DinosaurJumpStart=state.DinosaurJumpStart,DinosaurJumpEnd=state.DinosaurJumpEnd});
public void ApplyNetwork(DinosaurAttackState state){
 if(Devolution.Multiplayer.MultiplayerSession.WorldAuthority)return;
 // A Seated snapshot tears down the local actor but still copies Hits and PhaseAt.
 if(state.DinosaurPhase==(byte)AttackPhase.Seated){if(Active)ResetVisit();Hits=state.DinosaurHits;PhaseAt=state.DinosaurPhaseAt;return;}
 // The fields are assigned directly rather than through SetPhase, so PhaseAt keeps the server's
 // value.
 if(!IsDinosaur)return;EnsureActor();Phase=(AttackPhase)state.DinosaurPhase;PhaseAt=state.DinosaurPhaseAt;StrikeAt=state.DinosaurStrikeAt;TargetId=state.DinosaurTarget;Hits=state.DinosaurHits;JumpStart=state.DinosaurJumpStart;JumpEnd=state.DinosaurJumpEnd;
 actor.transform.SetPositionAndRotation(state.DinosaurPosition,state.DinosaurRotation);Show();
 foreach(var collider in actor.GetComponentsInChildren<Collider>())collider.enabled=Phase!=AttackPhase.Dead;
}
}
public static class DinosaurCatalog{
public const int Count=6;public static readonly string[] Names={"Trex","Stegosaurus","Triceratops","Parasaurolophus","Velociraptor","Apatosaurus"};
/// <summary>
/// The uint cast keeps negative visits in range: visit -1 becomes 4294967295, which leaves 3 modulo
/// 6.
/// </summary>
public static readonly float[] Lengths={12F,9F,8.5F,9.45F,3.6F,22F};public static readonly float[] AttackDistances={8F,5F,5.75F,6F,3.25F,11.75F};public static int HealthFor(int species)=>species==4?150:200;public static int SpeciesFor(int visit)=>unchecked((int)((uint)visit%Count));public static bool Carnivore(int species)=>species==0||species==4;
static readonly Devolution.Player.ProductKind[] Meat={Devolution.Player.ProductKind.Steak,Devolution.Player.ProductKind.ChickenDrumstick,Devolution.Player.ProductKind.RoastedChicken};
static readonly Devolution.Player.ProductKind[] Plants={Devolution.Player.ProductKind.Apple,Devolution.Player.ProductKind.Banana,Devolution.Player.ProductKind.Grapes,Devolution.Player.ProductKind.Corn,Devolution.Player.ProductKind.Tomato,Devolution.Player.ProductKind.WaterBottle};
public static bool CanOrder(int species,Devolution.Player.ProductKind product)=>Array.IndexOf(Carnivore(species)?Meat:Plants,product)>=0;
public static void SelectProducts(int species,int visit,int seed,out Devolution.Player.ProductKind first,out Devolution.Player.ProductKind second,out Devolution.Player.ProductKind third){
 // Cloning keeps the shared arrays unshuffled. The seed derived from seed and visit makes peers
 // with the same inputs get the same Fisher–Yates order.
 var products=(Devolution.Player.ProductKind[])(Carnivore(species)?Meat:Plants).Clone();var random=new System.Random(seed+visit*397);
 for(int i=products.Length-1;i>0;i--){int select=random.Next(i+1);(products[i],products[select])=(products[select],products[i]);}
 // random.Next(1,4) yields 1 to 3 products, and unused slots are None.
 int count=random.Next(1,4);first=products[0];second=count>=2?products[1]:Devolution.Player.ProductKind.None;third=count==3?products[2]:Devolution.Player.ProductKind.None;
}
/// <summary>
/// Stepping the hue by 0.381966 per visit spreads consecutive visits around the wheel, and Repeat
/// wraps the value into 0 to 1.
/// </summary>
public static Color PaintFor(int visit)=>Color.HSVToRGB(Mathf.Repeat(visit*.381966F+.03F,1),.72F,.95F);
}
}
