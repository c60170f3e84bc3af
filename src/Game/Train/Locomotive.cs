/*
 * Defines a locomotive, a Vehicle whose HasControlPost always returns true.
 */
namespace Game.Train
{
    using UnityEngine;

    public class Locomotive : Vehicle
    {
        public override bool HasControlPost => true;

    }
}
