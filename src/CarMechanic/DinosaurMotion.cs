/*
 * Poses an Animator by hand from an elapsed time. It freezes playback, jumps to a computed
 * normalized time and evaluates once, so any peer given the same elapsed time shows the same pose.
 * The Death state also sinks the body after a hold.
 */
using UnityEngine;
namespace Devolution.CarMechanic
{
[DefaultExecutionOrder(550)]
public sealed class DinosaurMotion:MonoBehaviour{
 public Animator animator;public AnimationClip idle,run,attack,jump,death;public Transform head;public int species;
 public const float CorpseHold=8F,SinkDuration=4F;
 public string Current{get;private set;}="Idle";public float NormalizedTime{get;private set;}
 /// <summary>
 /// DinosaurAttack retires corpses after this total: the death clip, 8 seconds held and 4 seconds
 /// sinking.
 /// </summary>
 public float CorpseLifetime=>death.length+CorpseHold+SinkDuration;
 public AnimationCurve deathGroundOffset=AnimationCurve.Constant(0,1,0);
 public void Sample(string state,double elapsed){
  var clip=state=="Run"?run:state=="Attack"?attack:state=="Jump"?jump:state=="Death"?death:idle;if(animator==null||clip==null)return;
  Current=state;float time=(float)elapsed/Mathf.Max(.01F,clip.length);
  // One-shot states clamp just below 1 to hold their last frame, and the others loop.
  NormalizedTime=state=="Death"||state=="Jump"||state=="Attack"?Mathf.Clamp(time,0,.9999F):Mathf.Repeat(time,1);
  animator.speed=0;animator.Play(state,0,NormalizedTime);animator.Update(0);
  // SmoothStep clamps, so the drop is 0 until the hold ends and then reaches half the body length
  // plus 2, which is 8 for length 12.
  float extraDrop=state=="Death"?Mathf.SmoothStep(0,DinosaurCatalog.Lengths[species]*.5F+2F,((float)elapsed-death.length-CorpseHold)/SinkDuration):0;
  animator.transform.localPosition=Vector3.up*(state=="Death"?deathGroundOffset.Evaluate(NormalizedTime)-extraDrop:0);
 }
}
}
