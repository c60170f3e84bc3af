/*
 * Static per-train-type lookups for display name, reporting prefix, car counts, top speed, a
 * duration factor and whether the type runs both ways. Each lookup switches on the type, and a
 * value outside the handled cases falls through to null for the strings and 0 for the numbers.
 */
using Game.Railroad;
using JetBrains.Annotations;
using UnityEngine;

namespace Game.Contract
{
	public static class TrainTypeConfig
	{
		public static string Name(TrainType type) {
			switch (type)
			{
				case TrainType.FREIGHT:
					return "Freight";
				case TrainType.IC:
					return "InterCity";
				case TrainType.REG:
					return "Regional";
				case TrainType.COMMUTER:
					return "Commuter";
			}
			
			return null;
		}
		
		public static string Prefix(TrainType type) {
			switch (type)
			{
				case TrainType.FREIGHT:
					return "Fr";
				case TrainType.IC:
					return "IC";
				case TrainType.REG:
					return "Reg";
				case TrainType.COMMUTER:
					return "Com";
			}
			
			return null;
		}
		
		/// <summary>
		/// Only freight carries cargo cars; the passenger types get 0 here and take their car count
		/// from PassengerCars.
		/// </summary>
		public static int CargoCars(TrainType type) {
			switch (type) {
				case TrainType.FREIGHT:
					return 4;
				case TrainType.IC:
				case TrainType.REG:
				case TrainType.COMMUTER:
					return 0;
			}

			return 0;
		}
		
		public static int PassengerCars(TrainType type) {
			switch (type) {
				case TrainType.FREIGHT:
					return 0;
				case TrainType.IC:
					return 5;
				case TrainType.REG:
					return 4;
				case TrainType.COMMUTER:
					return 3;
			}

			return 0;
		}
		
		public static int MaxSpeed(TrainType type) {
			switch (type)
			{
				case TrainType.FREIGHT:
					return 80;
				case TrainType.IC:
					return 200;
				case TrainType.REG:
					return 160;
				case TrainType.COMMUTER:
					return 120;
			}

			return 0;
		}

		/// <summary>
		/// InterCity gets 1.63, and every other type, including unhandled values, gets 1.
		/// </summary>
		public static double DurationFactor(TrainType type) {
			if (type == TrainType.IC)
				return 1.63;
			else
				return 1;
		}

		public static bool Bidirectional(TrainType type) {
			if (type == TrainType.COMMUTER)
				return true;
			return false;
		}
	}
}
