// The start: builds the flight scene, plays the player's steps, runs frames between them and
// prints what the player would see.
using System;
using System.Linq;
using KSP;
using UnityEngine;

// Build calls Sim.Reset, so time starts at 0 and the scene holds only what Build makes.
var f = Flight.Build();
// Added after Build, because Sim.Reset inside it replaces onPartDie with a new EventData and would
// drop an earlier handler; explode fires before its deferred Destroy, so the name is still
// readable.
GameEvents.onPartDie.Add(p => Console.WriteLine($"  {p.gameObject.name} explodes at {p.temperature:0} degrees"));
// The target vessel's parts; they can be destroyed during the run, so later checks test each one
// with the bool conversion first.
var others = new[] { f.Station, f.Antenna, f.Tank, f.Beacon };

void Step(string what, Action click, float seconds)
{
	Console.WriteLine($"\n[{Time.time:0.00} s] {what}, then {seconds} s");
	// Read before the click, so the printed draw covers the click and every frame after it.
	var charge = f.Battery.Resources["ElectricCharge"];
	click();
	// Frames are counted as seconds over 0.02, rounded: 0.1 s runs 5 frames, 3.1 s runs 155.
	Sim.Run(seconds);
	Console.WriteLine($"  ElectricCharge drawn: {charge - f.Battery.Resources["ElectricCharge"]:0.0}");
}
void Say(string line) => Console.WriteLine("  " + line);
// A destroyed part converts to false, so it prints as gone.
string Temps(params Part[] parts) => string.Join(", ", parts.Select(p => $"{p.gameObject.name} {(p ? p.temperature.ToString("0") : "gone")}"));
float Scale(Part p, string model) => p.FindModelTransform(model).localScale.x;
void RamielModels() => Say($"sphere scale {Scale(f.Ramiel, "DSphere")}, rotator {Scale(f.Ramiel, "Rotator")}, core {Scale(f.Ramiel, "Core")}");

Step("Stage", f.Stage, 0.1f);
Say("Ramiel: " + Flight.Menu(f.Beam));
Say("Klein: " + Flight.Menu(f.Field));
Say("Torpedo: " + Flight.Menu(f.Launcher) + "  " + Flight.Menu(f.Warhead));

Step("Ramiel: Activate Ramiel", f.Beam.Events["RamielActivate"].Invoke, 0.1f);
RamielModels();
Say("beams on: " + string.Join(", ", others.Where(p => p && p.GetComponent<LineRenderer>()?.enabled == true).Select(p => p.gameObject.name)));
Say("temperatures: " + Temps(others) + "; carrier " + Temps(f.Pod, f.Klein));
Step("Ramiel: Deactivate Ramiel", f.Beam.Events["RamielDeactivate"].Invoke, 0.1f);
RamielModels();
// Counts the surviving parts that still hold a LineRenderer at all, enabled or not.
Say("beams left: " + others.Count(p => p && p.GetComponent<LineRenderer>()));

Step("Klein: Toggle Field (action group)", f.Field.Actions["Toggle"].Invoke, 1);
Say("Klein: " + Flight.Menu(f.Field));
Say("carrier temperatures: " + Temps(f.Pod, f.Battery, f.Klein, f.Ramiel));
Step("Klein: Activate Mirror-Ring System", f.Field.Events["MSActivate"].Invoke, 1);
Step("Klein: Deactivate Field", f.Field.Events["Deactivate"].Invoke, 1);
Say($"expanding sphere scale {Scale(f.Klein, "ES")}; temperatures: " + Temps(others));
Step("Klein: Activate Field while the sphere grows", f.Field.Events["Activate"].Invoke, 3.1f);
Say("Klein: " + Flight.Menu(f.Field));
Say($"expanding sphere shown: {f.Klein.FindModelTransform("ES").gameObject.activeInHierarchy}; temperatures: " + Temps(others));

// The probe's vessel has its own CelestialBody, unlike the carrier on kerbin; the next step
// reports whether the launch left the torpedo on the carrier.
FlightGlobals.fetch.VesselTarget = f.Probe;
Step("Torpedo: target the probe on the Mun, Launch", f.Launcher.Events["LaunchTorpedo"].Invoke, 0.1f);
Say($"torpedo still on the carrier: {f.Torpedo.vessel == f.Carrier}");
FlightGlobals.fetch.VesselTarget = f.Target;
Step("Torpedo: target the station, Launch", f.Launcher.Events["LaunchTorpedo"].Invoke, 1.1f);
Say($"torpedo at {f.Torpedo.transform.position}, {f.Torpedo.vessel.srf_velocity.magnitude:0} m/s, own vessel: {f.Torpedo.vessel != f.Carrier}");
Step("Torpedo: homing", () => { }, 0.5f);
var fx = UnityEngine.Object.FindObjectOfType<CorrosionWarhead.CorrosionFX>();
Say($"blast at {fx.transform.position}, trigger radius {fx.transform.Find("Trigger").lossyScale.x / 2:0}, shell {fx.transform.Find("Shell").localScale.x:0}");
Step("Blast", () => { }, 4);
// fx converts to false once its object has been destroyed.
Say($"blast gone: {!fx}; hangar intact: {f.Hangar.IsIntact}; " + Temps(others));
