/*
 * While active, the field zeroes the temperature of other parts of its own vessel within
 * FieldRadius each frame. It draws electricity in proportion to their mass, ten times as much with
 * the mirror ring, and shuts down when the full amount is not delivered. FieldEntropy builds from
 * the part's own temperature and from the mass of foreign parts destroyed by touching the trigger.
 * Turning the field off with the mirror ring on starts the expanding sphere. The sphere grows to
 * size 200 while heating and shaking parts of other vessels in proportion to entropy over
 * distance. Activation is refused while the sphere is expanding.
 */
using System;
using KSP;
using UnityEngine;

public class KleinField : PartModule
{
	private Transform FieldTransform = null;
	private Transform MSTransform = null;
	private Transform KFTransform = null;
	private Transform ESTransform = null;
	private Transform EsPETransform = null;
	private float FieldEntropy = 0f;
	private SphereCollider FieldCollider = null;
	private SphereCollider ESCollider = null;
	private KSPParticleEmitter emt = null;
	[KSPField]
	public float BaseEntropy = 2e10f;
	public float MaxEntropy = 2e10f;
	public float Entropyradiat = 2e6f;
	public float EnergyEff = 1;
	public float ESsize = 0;
	[KSPField(isPersistant = true)]
	public bool FieldActivated = false;
	public bool MSActivated = false;
	public bool ESActivated = false;

	[KSPAction("Toggle", KSPActionGroup.None, guiName = "Toggle Field")]
	private void ActionActivate(KSPActionParam param)
	{
		if (FieldActivated)
		{
			Deactivate();
		}
		else
		{
			Activate();
		}
	}

	[KSPEvent(name = "Activate", guiName = "Activate Field", active = true, guiActive = true)]
	public void Activate()
	{
		// The field cannot be turned on while the expanding sphere is running.
		if (!ESActivated)
		{
			FieldActivated = true;
			Events["Deactivate"].guiActive = true;
			Events["Activate"].guiActive = false;
			// The mirror-ring option is offered only while the field is on.
			Events["MSActivate"].guiActive = true;
		}
	}
	[KSPEvent(name = "MSActivate", guiName = "Activate Mirror-Ring System", active = true, guiActive = false)]
	public void MSActivate()
	{
		MSActivated = true;
		Events["MSActivate"].guiActive = false;
	}
	[KSPEvent(name = "Deactivate", guiName = "Deactivate Field", active = true, guiActive = false)]
	public void Deactivate()
	{
		FieldActivated = false;
		if(MSActivated) {
			MSActivated = false;
			// Turning off with the mirror ring on, by hand or through a power shortfall, starts
			// the expanding sphere.
			ESActivated = true;
		}
		Events["Deactivate"].guiActive = false;
		Events["Activate"].guiActive = true;
		Events["MSActivate"].guiActive = false;
		// Stored entropy is kept on shutdown, so the expanding sphere heats from the value built up
		// while the field ran.
	}
	[KSPField(guiName = "Field Status", guiActive = true)]
	private string FieldStatus = "Deactivated";

	[KSPField(guiActive = true, guiActiveEditor = true, guiName = "Field Radius", isPersistant = true), UI_FloatRange(minValue = 5f, maxValue = 50f, stepIncrement = 5)]
	public float FieldRadius = 10f;

	public override void OnStart(StartState state)
	{
		FieldTransform = part.FindModelTransform("Field");
		MSTransform = part.FindModelTransform("MS");
		KFTransform = part.FindModelTransform("KF");
		ESTransform = part.FindModelTransform("ES");
		EsPETransform = part.FindModelTransform("EsPE");
		emt = EsPETransform.gameObject.GetComponent<KSPParticleEmitter>();
		FieldCollider = FieldTransform.gameObject.GetComponent<SphereCollider>();
		ESCollider = ESTransform.gameObject.GetComponent<SphereCollider>();
		// The field visuals are hidden in the editor.
		if (HighLogic.LoadedSceneIsEditor)
		{
			FieldTransform.gameObject.SetActive(false);
			MSTransform.gameObject.SetActive(false);
			ESTransform.gameObject.SetActive(false);
		}

	}

	public override void OnUpdate()
	{
		if (FieldActivated)
		{
			float CooledMass = 0f; 
			FieldStatus = "Field Activated";
			FieldTransform.gameObject.SetActive(true);
			// The model is sized for radius 10, so a FieldRadius of 25 gives a scale of 2.5.
			FieldTransform.gameObject.transform.localScale = Vector3.one * FieldRadius / 10f;
			foreach (Part thatPart in vessel.Parts)
			{
				float distance = Vector3.Distance(thatPart.transform.position, transform.position);
				// Distance is measured between part origins, and the field's own part is never
				// cooled.
				if (distance <= FieldRadius  && thatPart != part)
				{
					// CooledMass sums the mass of every cooled part and sets the electricity cost
					// for this frame.
					thatPart.temperature = 0.0; CooledMass += thatPart.mass;
				}
			}
			if (MSActivated)
			{
				Events["MSActivate"].guiActive = false;
				KFTransform.gameObject.SetActive(false);
				MSTransform.gameObject.SetActive(true);
				// Example: 3 t of cooled mass costs 3 × EnergyEff charge normally and 30 ×
				// EnergyEff with the mirror ring.
				CooledMass *= 10f;
			}else{
				KFTransform.gameObject.SetActive(true);
				MSTransform.gameObject.SetActive(false);
			}
			float EnergyEx = part.RequestResource("ElectricCharge", CooledMass * EnergyEff);
			// RequestResource returns the amount actually delivered, and any shortfall turns the
			// field off.
			if(EnergyEx < CooledMass* EnergyEff) Deactivate();
			FieldEntropy += (float)part.temperature;
			// Entropy radiates away only without the mirror ring, so the ring lets it build up.
			if(!MSActivated) FieldEntropy -= Entropyradiat;
			// With nothing cooled MaxEntropy equals BaseEntropy, and with 3 t cooled it is four
			// times BaseEntropy.
			MaxEntropy = BaseEntropy + CooledMass * BaseEntropy;
		}else{
			FieldStatus = "Field Deactivated";
			FieldTransform.gameObject.SetActive(false);
			FieldTransform.gameObject.transform.localScale = Vector3.zero;
		}
			if (ESActivated)
			{
				ESTransform.gameObject.SetActive(true);
				emt.emit = true;
				// The sphere grows 50 units per second, so it takes about four seconds to reach
				// 200 before resetting and stopping.
				if (ESsize < 200f) { ESsize += 50f * Time.deltaTime; ESTransform.gameObject.transform.localScale = Vector3.one * ESsize; }
				else { ESsize = 0f; ESActivated = false; }
			}else{
				ESTransform.gameObject.SetActive(false);
				emt.emit = false;
			}

			foreach (Vessel thatVessel in FlightGlobals.Vessels)
			{
				if (ESActivated)
				if (thatVessel != vessel)
					foreach (Part thatPart in thatVessel.Parts)
					{
						float distance = Vector3.Distance(transform.position, thatPart.transform.position);
						// The reach is ten times the sphere size, up to 2000 at the largest size.
						if(distance <= ESsize * 10f)
						{
							// Example: an entropy of 1e6 at distance 500 gives a factor of 2000,
							// adding 200,000 degrees. The floor of 1 means parts in reach always
							// gain at least 100 degrees.
							float heatFactor = FieldEntropy / distance;
							if(heatFactor < 1) { heatFactor = 1; }
							thatPart.temperature += 100f * heatFactor;
							thatPart.AddForce(new Vector3(UnityEngine.Random.Range(-100f * heatFactor, 100f * heatFactor), UnityEngine.Random.Range(-100f * heatFactor, 100f * heatFactor), UnityEngine.Random.Range(-100f * heatFactor, 100f * heatFactor)));
						}
					}
			}

	}
	void OnTriggerStay(Collider other)
	{
		if (FieldActivated)
		{
			Part thatPart = other.GetComponentInParent<Part>();
			if (thatPart != null && thatPart.vessel != vessel)
			{thatPart.explode(); FieldEntropy += thatPart.mass * 10f * 1000f;}
			try{
				DestructibleBuilding building = other.gameObject.GetComponentUpwards<DestructibleBuilding>();
			}catch(NullReferenceException){}
		}
	}

}
