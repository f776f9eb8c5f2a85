/*
 * Bends each listed leg of the seated passenger toward a fixed body-local target in LateUpdate. It
 * uses an analytic two-bone solve: the law of cosines places the knee, toward the body's forward
 * side. The lower bone is then aimed at the reach point, and the foot is snapped to the lower
 * bone's first child.
 */
using UnityEngine;
namespace Devolution.CarMechanic
{
[DefaultExecutionOrder(500)]
public sealed class DinosaurPassenger:MonoBehaviour{
 [System.Serializable]public struct Leg{public Transform upper,lower,foot;public Vector3 target;public Quaternion footRotation;}
 public Leg[] legs;public Transform head;public int species;public float referenceLength;
 void LateUpdate(){Pose();}
 public void Pose(){
  if(legs==null)return;
  foreach(var leg in legs){
   if(leg.upper==null||leg.lower==null||leg.foot==null)continue;
   // The ankle is the lower bone's first child, not leg.foot, which is snapped onto it afterwards.
   Vector3 hip=leg.upper.position,knee=leg.lower.position;Transform footTransform=leg.lower.GetChild(0);Vector3 ankle=footTransform.position;
   float upper=Vector3.Distance(hip,knee),lower=Vector3.Distance(knee,ankle);
   Vector3 target=transform.TransformPoint(leg.target)-hip;
   // Clamping keeps the triangle solvable: with bones of 1 and 0.8, a target 3 away becomes 1.799.
   float distance=Mathf.Clamp(target.magnitude,Mathf.Abs(upper-lower)+.001F,upper+lower-.001F);if(target.sqrMagnitude<.000001F)continue;target.Normalize();
   Vector3 side=Vector3.ProjectOnPlane(transform.forward,target).normalized;if(side.sqrMagnitude<.01F)side=transform.up;
   // dx is the knee's projection along the hip-to-target line, and the square root gives its
   // sideways offset.
   float dx=(upper*upper+distance*distance-lower*lower)/(2*distance);Vector3 pole=hip+target*dx+side*Mathf.Sqrt(Mathf.Max(0,upper*upper-dx*dx));
   leg.upper.rotation=Quaternion.FromToRotation(knee-hip,pole-hip)*leg.upper.rotation;
   // The lower bone is re-measured after the upper rotation has moved it.
   leg.lower.rotation=Quaternion.FromToRotation(footTransform.position-leg.lower.position,hip+target*distance-leg.lower.position)*leg.lower.rotation;
   leg.foot.position=footTransform.position;leg.foot.rotation=transform.rotation*leg.footRotation;
  }
 }
}
}
