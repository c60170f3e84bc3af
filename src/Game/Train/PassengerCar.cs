/*
 * Defines a passenger car, a Vehicle whose HasControlPost always returns false.
 */
namespace Game.Train

{
    using UnityEngine;

    public class PassengerCar : Vehicle
    {
        public override bool HasControlPost => false;
    }
}
