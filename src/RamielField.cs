/*
 * While switched on, the module draws staconsume of electricity per second, spins the Rotator,
 * hides the Core and scales DSphere to one unit past the radius, and it turns itself off on a
 * shortfall. Parts of other vessels that stay in its trigger are raycast toward their centre of
 * mass. If the first part hit is that part, a red beam is created or updated on it. When the
 * module is on, the part lies within RamielRadius and IsInsight agrees, the beam is shown, the
 * part is heated by temDamage and elcconsume is drawn. When the part leaves the trigger, its beam
 * is removed.
 */
using System;
using KSP;
using UnityEngine;

public class RamielField : PartModule
{
	private Transform RotatorTransform = null;
	private Transform DSphereTransform = null;
	private Transform CoreTransform = null;
	private float rotation = 0;
	[KSPField]
	public float elcconsume = 10f;
	public float staconsume = 10f;
	public float elcDrawn = 10f;
	public float temDamage = 5000f;
	[KSPField(isPersistant = true)]
	public bool RamielActivated = false;

	[KSPField(guiActive = true, guiActiveEditor = true, guiName = "Field Radius", isPersistant = true), UI_FloatRange(minValue = 100f, maxValue = 500f, stepIncrement = 100)]
	public float RamielRadius = 500;

	[KSPAction("Toggle", KSPActionGroup.None, guiName = "Toggle Field")]
	private void ActionActivate(KSPActionParam param)
	{
		if (RamielActivated)
		{
			RamielDeactivate();
		}
		else
		{
			RamielActivate();
		}
	}

	[KSPEvent(name = "RamielActivate", guiName = "Activate Ramiel", active = true, guiActive = true)]
	public void RamielActivate()
	{
		RamielActivated = true;
		Events["RamielDeactivate"].guiActive = true;
		Events["RamielActivate"].guiActive = false;
	}
	[KSPEvent(name = "RamielDeactivate", guiName = "Deactivate Ramiel", active = true, guiActive = false)]
	public void RamielDeactivate()
	{
		RamielActivated = false;
		Events["RamielDeactivate"].guiActive = false;
		Events["RamielActivate"].guiActive = true;
	}

	public override void OnStart(StartState state)
	{
		RotatorTransform = part.FindModelTransform("Rotator");
		DSphereTransform = part.FindModelTransform("DSphere");
		CoreTransform = part.FindModelTransform("Core");
	}

	public override void OnUpdate()
	{
		// The upkeep is a per-second rate scaled to this frame, so it must be delivered in full
		// each frame.
		float staconsumeT = staconsume * Time.deltaTime;
		if (RamielActivated)
		{
			elcDrawn = part.RequestResource("ElectricCharge", staconsumeT);
			if (elcDrawn >= staconsumeT)
			{
				// The rotor advances by a fixed angle each frame rather than by elapsed time.
				rotation += 5.248781f;
				CoreTransform.gameObject.transform.localScale = Vector3.zero;
				RotatorTransform.gameObject.transform.localScale = Vector3.one;
				while (rotation > 360) rotation -= 360;
				while (rotation < 0) rotation += 360;
				RotatorTransform.localEulerAngles = new Vector3(0, rotation, 0);
				// The added unit keeps the sphere slightly larger than the set radius.
				DSphereTransform.gameObject.transform.localScale = Vector3.one * (RamielRadius + 1f);
			}else{RamielDeactivate();}
		}else{
			DSphereTransform.gameObject.transform.localScale = Vector3.zero;
			RotatorTransform.gameObject.transform.localScale = Vector3.zero;
			CoreTransform.gameObject.transform.localScale = Vector3.one;
		}
	}
	void OnTriggerStay(Collider other)
	{
		{
			Part thatPart = other.gameObject.GetComponentInParent<Part>();
			// Parts of the module's own vessel are never targeted.
			if (thatPart && thatPart.vessel && thatPart.vessel != vessel)
			{
				RaycastHit hit;
				// The ray aims at the target's centre of mass in world space and stops at
				// RamielRadius.
				Ray ray = new Ray(part.transform.position, thatPart.transform.TransformPoint(thatPart.CoMOffset) - part.transform.position);
				if (Physics.Raycast(ray, out hit, RamielRadius, 557057))
				{
					Part hitPart = hit.collider.GetComponentInParent<Part>();
					if (hitPart == thatPart)
					{
						// Each targeted part keeps at most one LineRenderer on its own object, and
						// it is reused on every callback after the first.
						LineRenderer Line = hitPart.gameObject.GetComponent<LineRenderer>();
						float distance = Vector3.Distance(hitPart.partTransform.position, part.partTransform.position);
						Debug.Log(distance);
						if (Line == null)
						{
							Line = hitPart.gameObject.AddComponent<LineRenderer>();
							Color color = Color.red;
							color.a = (color.a/2);
							Line.material = new Material(Shader.Find("KSP/Particles/Alpha Blended"));
							Line.material.SetColor("_TintColor", color);
							Line.material.mainTexture = GameDatabase.Instance.GetTexture("BDArmory/Textures/laser", false);
							Line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
							Line.receiveShadows = false;
							Line.startWidth = 0.1f;
							Line.endWidth = 0.1f;
							Line.positionCount = 2;
							// Both ends are projected ahead by one frame of velocity, so the line
							// does not trail behind moving parts. A physicsless part has no
							// rigidbody, and its end is not projected.
							Line.SetPosition(0, hitPart.partTransform.position + (hitPart.rb ? hitPart.rb.velocity : Vector3.zero) * Time.deltaTime);
							Line.SetPosition(1, part.partTransform.position + part.rb.velocity * Time.deltaTime);
							Line.useWorldSpace = true;
							// A new beam starts hidden and is shown below only when every firing
							// condition holds.
							Line.enabled = false;
						}else{
							Line.SetPosition(0, hitPart.partTransform.position + (hitPart.rb ? hitPart.rb.velocity : Vector3.zero) * Time.deltaTime);
							Line.SetPosition(1, part.partTransform.position + part.rb.velocity * Time.deltaTime);
						}
						// IsInsight aims at the part's origin while the ray above aimed at its
						// centre of mass, so both lines must reach the part first.
						if (RamielActivated && distance <= RamielRadius && IsInsight(hitPart))
						{
							Line.enabled = true;
							hitPart.temperature += temDamage;
							// The heat and charge are applied once per trigger callback and are
							// not scaled by time.
							part.RequestResource("ElectricCharge", elcconsume);
						}else{
							Line.enabled = false;
						}

					}
				}
			}
			DestructibleBuilding building = null;
			try{
				building = other.gameObject.GetComponentUpwards<DestructibleBuilding>();
			}catch(NullReferenceException){}
		}
	}
	void OnTriggerExit(Collider ExitObject)
	{
		Part thatPart = ExitObject.gameObject.GetComponentInParent<Part>();
		if (thatPart && thatPart.vessel && thatPart.vessel != vessel)
		{
			LineRenderer Line = thatPart.gameObject.GetComponent<LineRenderer>();
			if (Line != null)
			{
				// The beam and its material are removed when the part leaves the trigger, so no
				// stale line stays attached to it.
				Destroy(Line.material);
				Destroy(Line);
			}
		}
	}
	/// <summary>
	/// Returns true only if the first part hit along the straight line to targetPart's origin is
	/// targetPart itself.
	/// </summary>
	private bool IsInsight(Part targetPart)
	{
		Ray ray = new Ray(part.transform.position, targetPart.transform.position - part.transform.position);
		RaycastHit hit;
		if (Physics.Raycast(ray, out hit, Vector3.Magnitude(part.transform.position - targetPart.transform.position), 557057))
		{
			Part hitPart = hit.collider.GetComponentInParent<Part>();
			if (hitPart == targetPart)
			{
				return true;
			}
		}
		return false;
	}
}
