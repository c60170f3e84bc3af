/*
 * Defines a cargo car, a Vehicle whose HasControlPost always returns false.
 */
namespace Game.Train
{
    using UnityEngine;

    public class CargoCar : Vehicle
    {
        public override bool HasControlPost => false;
    }
}
