/*
 * Calls Trigger once frames have run below MinimumFramerate for more than MaximumDurationInSeconds
 * in a row; any faster frame resets the count.
 */
using Unity.Cloud.UserReporting.Plugin;
using UnityEngine;

public class FramerateMonitor : UserReportingMonitor
{
	float duration = 0;
	public float MaximumDurationInSeconds = 10;
	public float MinimumFramerate = 15;
	void Update ()
	{
		var frameTime = Time.deltaTime;
		if (1 / frameTime < MinimumFramerate)
			duration += frameTime;
		else
			duration = 0;
		if (duration > MaximumDurationInSeconds) {
			duration = 0;
			Trigger ();
		}
	}
}
