/*
 * Configures Unity user reporting at start, but only if no client exists yet.
 */
using Unity.Cloud.UserReporting.Plugin;
using UnityEngine;

public class UserReportingConfigureOnly : MonoBehaviour
{
	void Start ()
	{
		if (UnityUserReporting.CurrentClient == null)
			UnityUserReporting.Configure ();
	}
}
