using System.Collections.Generic;
using System.Linq;

namespace Game.Train
{
    // Vehicle not bound to the prefab but only a data template from each config
    // We cannot modify fields on the shared scriptable object, that would modify configuration, transient
    // data on a vehicle that can disappear entirely, or state shared between instances, switches or coupling states for example
    // In clear, This Vehicle object is what the TrackedVehicle will contain in its field indefinitely with no link to the prefab.
    public abstract class Vehicle
    {
        public abstract bool HasControlPost { get; }

        /// <summary>
        /// Each copy is built fresh from the kind alone, so no field values are carried over from
        /// the template; the result has the same count and order as the input.
        /// </summary>
        public static List<Vehicle> DeepCopy(List<Vehicle> prototypeVehicles)
        {
            return prototypeVehicles.Select(vehicle => new SavedVehicle(vehicle).Load()).ToList();
        }

        [System.Serializable]
        public class SavedVehicle
        {
            private enum VehicleType
            {
                Passenger,
                Cargo,
                Locomotive
            }

            private readonly VehicleType type;

            /// <summary>
            /// Only the three known kinds can be saved; any other subclass throws here, and so does
            /// a null vehicle since no type test matches it.
            /// </summary>
            public SavedVehicle(Vehicle vehicle)
            {
                // The kind is taken from the runtime type, and each test passes for subclasses
                // too, so a subclass of one of these kinds is saved as that kind.
                if (vehicle is PassengerCar)
                    type = VehicleType.Passenger;
                else if (vehicle is CargoCar)
                    type = VehicleType.Cargo;
                else if (vehicle is Locomotive)
                    type = VehicleType.Locomotive;
                else
                    throw new System.Exception("Cannot save type " + vehicle);
            }

            /// <summary>
            /// Returns a new default instance of the saved kind on every call, so two loads never
            /// share an object.
            /// </summary>
            public Vehicle Load()
            {
                switch (type)
                {
                    case VehicleType.Cargo:
                        return new CargoCar();
                    case VehicleType.Passenger:
                        return new PassengerCar();
                    case VehicleType.Locomotive:
                        return new Locomotive();
                }
                
                throw new System.Exception("Cannoed load vehicel type " + type);
            }
        }
    }
}
