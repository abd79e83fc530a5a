/*
 * Launching needs a target vessel around the same body. It splits the part off, turns it into a
 * free physics body with no lift or drag, and records its starting transform. On each physics step
 * after launch, the first second applies a fading push while turning toward the target. After
 * that, the velocity is set straight at the target's position one step ahead, at a speed that
 * depends on pressure, and the part detonates on a raycast hit on the target or when the target is
 * within one step. The part also explodes if the target vessel is lost or if one of the target's
 * parts touches its trigger.
 */
using System;
using System.Linq;
using KSP;
using UnityEngine;

public class ErosionTorpedo : PartModule
{
	public float droptime = 1;

	public float FinalV = 0;
	public float AtmV = 1500;
	public float VacV = 3000;

	private bool IsLaunch = false;
	private Transform IgnitorTransform = null;
	private Transform OriginalTransform = null;
	private Vector3 FinalReP = Vector3.zero;

	[KSPField]
	private ITargetable target;
	private Vessel targetvessel = null;
	private float time = 0;

	[KSPAction("LaunchTorpedo", KSPActionGroup.None, guiName = "LaunchTorpedo")]
	private void ActionActivate(KSPActionParam param)
	{
		LaunchTorpedo();
	}
	[KSPEvent(name = "LaunchTorpedo", guiName = "Launch", active = true, guiActive = true)]
	public void LaunchTorpedo()
	{
		target = FlightGlobals.fetch.VesselTarget;
		// Each GetVessel() result is tested through Unity's object bool, so a destroyed vessel
		// counts as absent.
		if (target != null && target.GetVessel() && target.GetVessel().mainBody == vessel.mainBody) 
		{
			targetvessel = target.GetVessel();
			IsLaunch = true;
			part.decouple(0.0f);
			part.force_activate();
			part.Unpack();
			vessel.situation = Vessel.Situations.FLYING;
			part.rb.isKinematic = false;
			part.bodyLiftMultiplier = 0;
			part.dragModel = Part.DragModel.NONE;
			OriginalTransform = vessel.transform;
		}else
		{
			ScreenMessages.PostScreenMessage("Invalid Target", 1f, ScreenMessageStyle.UPPER_LEFT);
		}
	}
	public override void OnStart(StartState state)
	{
		part.force_activate();
		IgnitorTransform = part.FindModelTransform("Ignitor");
		KSPParticleEmitter[] particles = part.FindModelComponents<KSPParticleEmitter>();
		foreach (KSPParticleEmitter emitter in particles)
		{
			// The emitters stay off until the cruise phase turns them on.
			emitter.emit = false;
		}
	}

	public override void OnFixedUpdate()
	{
		if (IsLaunch)
		{
			time += Time.fixedDeltaTime;
			if (!targetvessel){
				part.explode();
				return;
				}
			Vector3 velocity = targetvessel.GetSrfVelocity();
			// FinalAimP runs from the torpedo to where the target will be one physics step ahead.
			Vector3 FinalAimP = targetvessel.GetTransform().position + velocity * Time.fixedDeltaTime - vessel.GetTransform().position;
			Vector3 TargetP = targetvessel.GetTransform().position - vessel.GetTransform().position;
			// The target's velocity along the Ignitor's local y axis, never below zero, is added
			// to the cruise speed so that a receding target is still gained on.
			float vd = Mathf.Max(IgnitorTransform.InverseTransformVector(velocity).y, 0);
			Vector3 grav = FlightGlobals.getGeeForceAtPosition(vessel.transform.position);
			Quaternion rotationA = Quaternion.FromToRotation(vessel.transform.up, FinalAimP.normalized);
			if (time < 1)
			{
				// The push is scaled by mass, so the acceleration falls from 20 at launch to 0 at
				// one second.
				part.AddForce(OriginalTransform.forward * part.rb.mass * (20 - 20 * time));
				vessel.transform.rotation = Quaternion.Slerp(OriginalTransform.rotation, rotationA * OriginalTransform.rotation, time);
			} else
			{
				try{
				double pressure = FlightGlobals.getStaticPressure(vessel.GetTransform().position);
				// The speed falls with static pressure: at 0 it is VacV (3000), and at 101.325 it
				// is half of VacV (1500).
				FinalV = VacV * 101.325f / ((float)pressure + 101.325f);
				vessel.transform.rotation = rotationA * vessel.transform.rotation;
				// Only the difference from the current surface velocity is applied, so the
				// resulting surface velocity is the desired one.
				Vector3 finalvel = FinalAimP.normalized * (FinalV + vd) - vessel.srf_velocity;
				vessel.ChangeWorldVelocity(finalvel);
				KSPParticleEmitter[] particles = part.FindModelComponents<KSPParticleEmitter>();
				foreach (KSPParticleEmitter emitter in particles){
					emitter.emit = true;
				}
				Ray ray = new Ray(vessel.transform.position, TargetP);
				RaycastHit hit;
				// The ray reaches only as far as one step's travel, so a hit means the target
				// would be passed before the next step.
				if (Physics.Raycast(ray, out hit, FinalV * Time.fixedDeltaTime, 557057))
					if (hit.collider && !hit.collider.isTrigger)
				{
					// A collider with no rigidbody throws here, and the catch below ends the check
					// for this step.
					Part hitPart = Part.FromGO(hit.rigidbody.gameObject);
					if (hitPart.vessel && hitPart.vessel == targetvessel){
						part.transform.position = hit.point;
						FinalReP = FinalAimP;
						Debug.Log("Got You");
						if(part != null) part.explode();
						part.explode();
						}
				}
				}catch(NullReferenceException){
				}
				// As a fallback, the part detonates on the target's position once the target lies
				// within one step's travel.
				if (TargetP.magnitude < (FinalV * Time.fixedDeltaTime))
				{
					part.transform.position = targetvessel.transform.position;
					FinalReP = TargetP;
					Debug.Log("Got You Anyway");
					if(part != null) part.explode();
				}
			}
		}
	}
	void OnTriggerStay(Collider other)
	{
		if (IsLaunch)
		{
			if(!other.isTrigger){
			Part thatPart = Part.FromGO(other.gameObject);
			// Only parts of the target vessel set off the torpedo.
			if (part && thatPart && thatPart.vessel && thatPart.vessel != vessel && thatPart.vessel == targetvessel)
				{
					if(thatPart.mass >= 5 || thatPart.vessel == targetvessel) part.explode();
				}
		}
	}
}
}
