/*
 * xUnit tests for torpedo launch, homing and warhead blast. Each test builds a flight with
 * Flight.Build, advances it in fixed steps with Sim.Run, and sets FlightGlobals targets before
 * firing the launcher's event or action. The assertions then check decoupling, speed, heading and
 * the blast effect, using Unity's destroyed-object truthiness.
 */
using System;
using System.IO;
using KSP;
using UnityEngine;
using Xunit;

// The stand-in world is static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class TorpedoTests
{
	/// <summary>
	/// Unity's FindObjectOfType returns null when no blast effect exists.
	/// </summary>
	static CorrosionWarhead.CorrosionFX Blast() => UnityEngine.Object.FindObjectOfType<CorrosionWarhead.CorrosionFX>();
	/// <summary>
	/// One 0.02 s step runs before targeting and launch.
	/// </summary>
	static Flight Launched()
	{
		var f = Flight.Build();
		Sim.Run(0.02f);
		FlightGlobals.fetch.VesselTarget = f.Target;
		f.Launcher.Events["LaunchTorpedo"].Invoke();
		return f;
	}

	[Fact]
	public void LaunchDecouplesOnlyAtATargetOnTheSameBody()
	{
		var f = Flight.Build();
		Sim.Run(0.02f);
		var screen = new StringWriter();
		// Captures console output so the rejection message can be checked.
		Console.SetOut(screen);
		FlightGlobals.fetch.VesselTarget = f.Probe;
		f.Launcher.Events["LaunchTorpedo"].Invoke();
		Assert.Contains("Invalid Target", screen.ToString());
		Assert.Same(f.Carrier, f.Torpedo.vessel);

		FlightGlobals.fetch.VesselTarget = f.Target;
		f.Launcher.Actions["LaunchTorpedo"].Invoke();
		Assert.NotSame(f.Carrier, f.Torpedo.vessel);
		Assert.DoesNotContain(f.Torpedo, f.Carrier.Parts);
		Assert.Contains(f.Torpedo.vessel, FlightGlobals.Vessels);
		// Touching a part of the target sets it off.
		f.Beacon.transform.position = f.Torpedo.transform.position + Vector3.forward * 2;
		Sim.Run(0.02f);
		// A destroyed Unity object compares as false.
		Assert.False(f.Torpedo);
	}

	[Fact]
	public void TorpedoHomesAtThePressureSpeedAndStrikesWithItsWarhead()
	{
		var f = Launched();
		Sim.Run(1.1f);
		var v = f.Torpedo.vessel;
		// VacV 3000 halved at Kerbin's 101.325 kPa.
		Assert.Equal(1500, v.srf_velocity.magnitude, 1);
		// The nose points at the station to within 0.01.
		Assert.True(Vector3.Distance(v.transform.up, (f.Station.transform.position - v.transform.position).normalized) < 0.01f);
		var station = f.Station.transform.position;
		Sim.Run(0.2f);
		Assert.False(f.Torpedo);
		Assert.True(Vector3.Distance(Blast().transform.position, station) < 5);

		// A target destroyed on the way leaves nothing to home on: the torpedo explodes.
		f = Launched();
		Sim.Run(0.1f);
		f.Station.explode();
		Sim.Run(0.04f);
		Assert.False(f.Torpedo);
	}

	[Fact]
	public void WarheadBlastBurnsWhatIsInItsRadiusOnce()
	{
		var f = Flight.Build();
		f.Warhead.TorpedoRadius = 50;
		f.Hangar.transform.position = new Vector3(0, 0, 40);
		Sim.Run(0.02f);
		f.Torpedo.explode();
		var fx = Blast();
		Assert.Equal(f.Pod.transform.position, fx.transform.position);
		Sim.Run(0.1f);
		// The trigger's scale is its diameter: a 100 scale gives radius 50.
		Assert.Equal(50, fx.transform.Find("Trigger").lossyScale.x * 0.5f);
		Assert.False(f.Klein);
		Assert.False(f.Hangar.IsIntact);
		Assert.Equal(300, f.Station.temperature);
		var shell = fx.transform.Find("Shell");
		Sim.Run(1.4f);
		// The shell is 20 to 30 across at 1.5 s, reaches 50 at 3.5 s and is gone by 4.1 s.
		Assert.InRange(shell.localScale.x, 20, 30);
		Sim.Run(2);
		Assert.Equal(50, shell.localScale.x);
		Sim.Run(0.6f);
		Assert.False(fx);
		// Firing the torpedo's death again spawns no second blast.
		GameEvents.onPartDie.Fire(f.Torpedo);
		Assert.Null(Blast());
	}
}
