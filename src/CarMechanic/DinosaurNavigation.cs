/*
 * Lazily attaches to the world object and registers two prebuilt NavMeshes, one for species 4 and
 * one for all others. It answers position samples with the matching agent type and removes both
 * meshes whenever map 2 is not current or the component is destroyed.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace Devolution.CarMechanic
{
public sealed class DinosaurNavigation:MonoBehaviour{
 NavMeshData small,large;NavMeshDataInstance smallInstance,largeInstance;
 public static DinosaurNavigation ForWorld(){var world=Devolution.Multiplayer.WorldSync.Instance;return world.TryGetComponent<DinosaurNavigation>(out var navigation)?navigation:world.gameObject.AddComponent<DinosaurNavigation>();}
 /// <summary>
 /// The agent type is looked up by settings name on every call, and the method throws if that name
 /// is missing.
 /// </summary>
 public int AgentType(int species){string name=species==4?"Small dinosaurs":"Large dinosaurs";for(int i=0;i<NavMesh.GetSettingsCount();i++){int id=NavMesh.GetSettingsByIndex(i).agentTypeID;if(NavMesh.GetSettingsNameFromID(id)==name)return id;}throw new System.InvalidOperationException("Missing navigation settings: "+name);}
 void EnsureReady(){
  // Loads only while both are null; after Clear, the next Sample reloads and re-adds both meshes.
  if(small!=null||large!=null)return;small=Resources.Load<NavMeshData>("Dinosaurs/SmallNavigation");large=Resources.Load<NavMeshData>("Dinosaurs/LargeNavigation");
  if(small!=null)smallInstance=NavMesh.AddNavMeshData(small);if(large!=null)largeInstance=NavMesh.AddNavMeshData(large);
 }
 public bool Sample(Vector3 point,int species,out Vector3 result,float distance=5F){
  // When no mesh is loaded or nothing is hit, result stays at the input point.
  EnsureReady();var data=species==4?small:large;result=point;if(data==null)return false;
  bool found=NavMesh.SamplePosition(point,out var hit,distance,new NavMeshQueryFilter{agentTypeID=AgentType(species),areaMask=~0});
  if(found&&data!=null)result=hit.position;return found;
 }
 void Update(){if(Devolution.Multiplayer.WorldSync.Instance==null||Devolution.Multiplayer.WorldSync.Instance.CurrentMap!=2)Clear();}
 /// <summary>
 /// Checking valid makes repeated calls from Update harmless.
 /// </summary>
 void Clear(){if(smallInstance.valid)smallInstance.Remove();if(largeInstance.valid)largeInstance.Remove();small=large=null;}
 void OnDestroy(){Clear();}
}
}
