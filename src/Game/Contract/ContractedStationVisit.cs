/*
 * Describes one contracted stop: the station, how long the train dwells there and whether the
 * visit ends the run. It has value equality and a serializable snapshot for saving. A zero dwell
 * time is what marks the visit as non-stop, and Load rebuilds a saved snapshot through the
 * checking constructor.
 */
using System;
using Game.Railroad;
using JetBrains.Annotations;

namespace Game.Contract
{
	public class ContractedStationVisit
	{
		[NotNull] public readonly Station Station;
		public readonly TimeSpan Duration;
		/// <summary>
		/// Derived rather than stored, so a visit built with a zero duration reports NonStop
		/// whichever constructor made it.
		/// </summary>
		public bool NonStop { get { return Duration == TimeSpan.Zero; } }
		public readonly bool IsTerminus;

		/// <summary>
		/// Maps the flag onto a duration: true gives TimeSpan.Zero and false gives the controller's
		/// default stop duration.
		/// </summary>
		public ContractedStationVisit([NotNull] Station station, bool nonStop, bool isTerminus) : this(station,
			nonStop ? TimeSpan.Zero : TrainController.DEFAULT_STOP_DURATION, isTerminus)
		{
		}
		
		public ContractedStationVisit([NotNull] Station station, TimeSpan duration, bool isTerminus)
		{
			if (station == null)
				throw new ArgumentNullException(nameof(station));
			
			Station = station;
			Duration = duration;
			IsTerminus = isTerminus;
		}

		private bool Equals(ContractedStationVisit other)
		{
			return Station.Equals(other.Station) && Duration.Equals(other.Duration) && IsTerminus == other.IsTerminus;
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			// Exact type match, so an instance of a derived type never equals a base instance even
			// when the fields agree.
			if (obj.GetType() != GetType()) return false;
			return Equals((ContractedStationVisit) obj);
		}

		public override int GetHashCode()
		{
			// Lets the multiply-and-xor wrap on overflow; it hashes the same three fields that
			// Equals compares, so equal visits hash alike.
			unchecked
			{
				int hashCode = Station.GetHashCode();
				hashCode = (hashCode * 397) ^ Duration.GetHashCode();
				hashCode = (hashCode * 397) ^ IsTerminus.GetHashCode();
				return hashCode;
			}
		}

		[Serializable]
		public class SavedContractedStationVisit
		{
			[NotNull] private readonly SavedStationReference stationReference;
			private readonly TimeSpan duration;
			private readonly bool isTerminus;
			
			public SavedContractedStationVisit(ContractedStationVisit contractedStationVisit)
			{
				stationReference = new SavedStationReference(contractedStationVisit.Station);
				duration = contractedStationVisit.Duration;
				isTerminus = contractedStationVisit.IsTerminus;
			}

			public ContractedStationVisit Load()
			{
				return new ContractedStationVisit(stationReference.Load(), duration, isTerminus);
			}
		}
	}
}
