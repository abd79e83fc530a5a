/*
 * When its part dies, this module spawns an explosion model at the vessel's position and attaches
 * a CorrosionFX controller whose radius comes from the tweakable field. The die handler is
 * registered at start and removed when the part itself dies or its object is destroyed.
 * CorrosionFX grows a Shell child from zero to Radius over three seconds, holds it for one more
 * second, then destroys itself. While it lives, every part that stays inside its trigger is
 * overheated, and pushed if physical, while any intact building touched is demolished.
 */
using System;
using System.Collections.Generic;
using KSP;
using UnityEngine;

public class CorrosionWarhead : PartModule
{
	[KSPField(guiActive = true, guiActiveEditor = true, guiName = "Field Radius", isPersistant = true), UI_FloatRange(minValue = 50f, maxValue = 500f, stepIncrement = 50)]
	public float TorpedoRadius = 100f;
	public override void OnStart(StartState state)
	{
		part.force_activate();
		// onPartDie fires for any part that dies, so PartDie ignores every part except its own.
		GameEvents.onPartDie.Add(new EventData<Part>.OnEvent(PartDie));
	}
	private void PartDie(Part p)
	{
		if(p == part){
			Detonate();
			GameEvents.onPartDie.Remove(new EventData<Part>.OnEvent(PartDie));
		}
	}
	// A part that goes without dying, as when its vessel is unloaded, leaves no handler behind.
	void OnDestroy()
	{
		GameEvents.onPartDie.Remove(new EventData<Part>.OnEvent(PartDie));
	}
	public void Detonate()
	{
		GameObject CorrosionExplosion = GameDatabase.Instance.GetModel("KFC/parts/ErosionTorpedo/ErosionExplosion");
		// The effect is placed at the vessel's transform rather than the part's own transform.
		GameObject CorrosionFXObject = MonoBehaviour.Instantiate(CorrosionExplosion, vessel.transform.position, vessel.transform.rotation);
		CorrosionFXObject.SetActive(true);
		CorrosionFX FXController = CorrosionFXObject.AddComponent<CorrosionFX>();
		// Unity runs Start later than AddComponent, so this Radius is already in place when Start
		// sizes the trigger, and the default of 500 is not used.
		FXController.Radius = TorpedoRadius;
	}
	public class CorrosionFX : MonoBehaviour
	{	private float CurrentRadius = 0f;
		public float Radius = 500f;
		private float startTime;
		private Transform Shell;
		private Transform Trigger;
		private Rigidbody rb;

		void Start()
		{
			// The root is scaled by two, so every child scale set below is doubled in world size.
			transform.localScale = 2f * Vector3.one;
			Shell = gameObject.transform.Find("Shell");
			Trigger = gameObject.transform.Find("Trigger");
			startTime = Time.time;
			// The added body has gravity off and zero velocity, so the effect stays where it
			// spawned.
			rb = gameObject.AddComponent<Rigidbody>();
			rb.useGravity = false;
			rb.velocity = Vector3.zero;
			Shell.localScale = Vector3.zero;
			Trigger.localScale = Vector3.one * Radius;
		}

		void FixedUpdate()
		{
			// When the floating origin shifts, the effect is moved by the same offset so it stays
			// fixed relative to the world.
			if (!FloatingOrigin.Offset.IsZero() || !Krakensbane.GetFrameVelocity().IsZero())
			{
				transform.position -= FloatingOrigin.OffsetNonKrakensbane;
			}
			// The radius grows linearly and reaches Radius at three seconds; with Radius 100,
			// CurrentRadius is 50 at 1.5 s.
			CurrentRadius = (Time.time - startTime) * Radius / 3;
			if (Time.time - startTime < 3f) {
				Shell.localScale = Vector3.one * CurrentRadius;
				// The random jitter allows up to 30 degrees per step at first and shrinks to zero
				// at one second.
				Shell.rotation = Quaternion.RotateTowards(Shell.rotation, UnityEngine.Random.rotation, 30f - (Time.time - startTime) * 30f);
			} else if (Time.time - startTime < 4f) {
				Shell.localScale = Vector3.one * Radius;
			} else {
				Destroy(gameObject);
			}
		}
		void OnTriggerStay(Collider other)
		{
			Part thatPart = null;
			try{
				thatPart = other.gameObject.GetComponentInParent<Part>();
			}catch(NullReferenceException){
			}
			if (thatPart != null)
			{
				thatPart.Unpack();
				Vector3 dist = Shell.position - thatPart.transform.position;
				// Every part in the trigger is pushed past maxTemp here, before any branch below
				// runs.
				thatPart.temperature = thatPart.maxTemp + 500f;
				if (dist.magnitude < 1f)
				{
					thatPart.temperature = thatPart.maxTemp + 500d;
				}
				else
				{
					if (thatPart.physicalSignificance == Part.PhysicalSignificance.FULL)
					{
						// dist points from the part to the Shell, so the force pulls toward the
						// centre. With dist 100 and Radius 100, the magnitude is 1 × 100 × 1000 ×
						// 10 = 1,000,000.
						Vector3 ForceDirection = dist.normalized * Mathf.Pow(1000f/dist.magnitude,2) * Mathf.Pow( 1000f/Radius, 3) * 10; 
						thatPart.AddForce(ForceDirection);
						thatPart.temperature += ( 1000f - dist.magnitude) * Time.fixedDeltaTime;
						if (dist.magnitude < CurrentRadius)
						{thatPart.temperature = thatPart.maxTemp + 500f;}
					}else
					{
						thatPart.temperature = thatPart.maxTemp + 500f;
					}

				}
			}else
			{
				// A collider with no Part above it is checked for a building instead.
				DestructibleBuilding building = null;
				try{
					building = other.gameObject.GetComponentUpwards<DestructibleBuilding>();
				}catch(NullReferenceException){
					return;
				}
				if (building != null && building.IsIntact){
					building.Demolish();
				}
			}
		}
	}
}
