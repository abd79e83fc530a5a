/*
 * Checks the Klein and Ramiel field modules on the Flight scene: each test builds a fresh scene,
 * reaches the modules through their menu events and action-group actions as the player would, runs
 * whole 0.02 s frames with Sim.Run, and asserts on part temperatures, the battery's ElectricCharge
 * and model scales.
 */
using KSP;
using UnityEngine;
using Xunit;

public class FieldTests
{
	static Flight Staged()
	{
		var f = Flight.Build();
		f.Stage();
		// One frame sends Start to every behaviour; before it, no part module's OnStart has run.
		Sim.Run(0.02f);
		return f;
	}
	static double Charge(Flight f) => f.Battery.Resources["ElectricCharge"];
	static Transform Model(Part p, string name) => p.FindModelTransform(name);

	[Fact]
	public void KleinFieldCoolsItsVesselForChargeAndShutsDownWithout()
	{
		var f = Staged();
		f.Field.Actions["Toggle"].Invoke();
		Sim.Run(0.1f);
		Assert.Equal(0, f.Pod.temperature);
		Assert.Equal(0, f.Battery.temperature);
		// 12 m off, outside the Field Radius of 10.
		Assert.Equal(300, f.Ramiel.temperature);
		// Pod, battery and plates: 5 t covered, for 5 frames.
		Assert.Equal(4000 - 5 * 5, Charge(f), 3);
		Assert.Contains("Field Status: Field Activated", Flight.Menu(f.Field));

		// 1 unit is less than one frame's draw of 5 for the 5 t covered.
		f.Battery.Resources["ElectricCharge"] = 1;
		Sim.Run(0.02f);
		Assert.False(f.Field.FieldActivated);
		Assert.True(f.Field.Events["Activate"].guiActive);
		f.Field.Actions["Toggle"].Invoke();
		Assert.True(f.Field.FieldActivated);
		f.Field.Actions["Toggle"].Invoke();
		Assert.False(f.Field.FieldActivated);
	}

	[Fact]
	public void KleinFieldModelsAreHiddenInTheEditor()
	{
		var f = Flight.Build();
		// Set after Build, whose Sim.Reset clears it; the first frame's Start reads it.
		HighLogic.LoadedSceneIsEditor = true;
		Sim.Run(0.02f);
		foreach (var name in new[] { "Field", "MS", "ES" })
			Assert.False(Model(f.Klein, name).gameObject.activeInHierarchy);
	}

	[Fact]
	public void MirrorRingCostsTenfoldAndItsSphereHeatsOtherVesselsByStoredEntropy()
	{
		var f = Staged();
		f.Field.Events["Activate"].Invoke();
		f.Field.Events["MSActivate"].Invoke();
		Sim.Run(0.1f);
		// 50 a frame for 5 frames, ten times the 5 a frame of the plain field.
		Assert.Equal(4000 - 5 * 50, Charge(f), 3);
		// It touched the field: its 1 t is stored as 1e4 of entropy, beside the field part's 300 a frame.
		Assert.False(f.Debris);

		f.Field.Events["Deactivate"].Invoke();
		var before = f.Station.temperature;
		while (f.Station.temperature == before) Sim.Run(0.02f);
		float distance = Vector3.Distance(f.Station.transform.position, f.Klein.transform.position);
		// The station is about 300.03 m from the Klein part at (0, -4, 0), so the expected rise is
		// near 3833.
		Assert.InRange(f.Station.temperature - before, 100 * 11500 / distance - 1, 100 * 11500 / distance + 1);
		float size = Model(f.Klein, "ES").localScale.x;
		Assert.InRange(distance, (size - 1) * 10, size * 10);
		// The beacon, about 335.4 m off, is still beyond the sphere.
		Assert.Equal(300, f.Beacon.temperature);
		f.Field.Events["Activate"].Invoke();
		Assert.False(f.Field.FieldActivated);
		Sim.Run(0.02f);
		Assert.NotEqual(0, f.Station.rb.velocity.magnitude);
		Sim.Run(4);
		Assert.False(Model(f.Klein, "ES").gameObject.activeInHierarchy);
	}

	[Fact]
	public void RamielFieldUpkeepSpinsAndSizesItAndSwitchesOffUnpaid()
	{
		var f = Flight.Build();
		f.Beam.RamielRadius = 100;
		f.Stage();
		f.Beam.Actions["Toggle"].Invoke();
		Sim.Run(0.1f);
		Assert.Equal(4000 - 10 * 0.1, Charge(f), 3);
		Assert.Equal(101, Model(f.Ramiel, "DSphere").localScale.x);
		Assert.Equal(0, Model(f.Ramiel, "Core").localScale.x);
		Assert.NotEqual(Vector3.forward, Model(f.Ramiel, "Rotator").forward);

		f.Beam.Actions["Toggle"].Invoke();
		Sim.Run(0.02f);
		Assert.Equal(0, Model(f.Ramiel, "DSphere").localScale.x);
		Assert.Equal(0, Model(f.Ramiel, "Rotator").localScale.x);
		Assert.Equal(1, Model(f.Ramiel, "Core").localScale.x);

		f.Beam.Events["RamielActivate"].Invoke();
		// 0.1 is less than one frame's upkeep of 0.2, the 1 per 5 frames above.
		f.Battery.Resources["ElectricCharge"] = 0.1;
		Sim.Run(0.02f);
		Assert.False(f.Beam.RamielActivated);
		Assert.True(f.Beam.Events["RamielActivate"].guiActive);
	}

	[Fact]
	public void RamielBeamHeatsOtherVesselsPartsInSightUntilTheyExplode()
	{
		var f = Staged();
		// A physicsless part has no rigidbody of its own.
		Object.Destroy(f.Antenna.rb);
		f.Beam.Events["RamielActivate"].Invoke();
		Sim.Run(0.04f);
		Assert.True(f.Antenna.GetComponent<LineRenderer>().enabled);
		Assert.Equal(5300, f.Antenna.temperature);
		// Upkeep for two frames, a draw for each of the two parts in sight.
		Assert.Equal(4000 - 0.4 - 2 * 10, Charge(f), 3);
		// Hidden behind the antenna; and a part of its own vessel.
		Assert.Equal(300, f.Station.temperature);
		Assert.Equal(300, f.Pod.temperature);
		Assert.Null(f.Pod.GetComponent<LineRenderer>());

		Sim.Run(0.02f);
		// Past its maxTemp of 2000, the antenna explodes in the next FixedUpdate and is destroyed
		// at that frame's end.
		Assert.False(f.Antenna);
		Sim.Run(0.02f);
		Assert.Equal(5300, f.Station.temperature);
		f.Beacon.transform.position = new Vector3(0, 8, 600);
		Sim.Run(0.02f);
		Assert.Null(f.Beacon.GetComponent<LineRenderer>());
	}
}
