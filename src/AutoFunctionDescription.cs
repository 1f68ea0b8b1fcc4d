/*
 * Plain mutable holder for one autofunction's definition: AutoFunctionLibrary fills Type, Owner,
 * Name and Description from the embedded XML list and ClassName from the creator's
 * AutoFunctionClassName, then exposes it through IAutoFunctionDescription.
 */
using System;
using AutoFunctionLibrarySem.Interfaces;
using AutoFunctionLibrarySem.Interfaces.Structures;
using AutoFunctionLibrarySem.Interfaces.Types;


namespace AutoFunctionLibrarySem
{
    internal class AutoFunctionDescription : IAutoFunctionDescription
    {
        #region Fields

        public string Name { get; set; }
        public string Owner { get; set; }
        public AutoFunctionType Type { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Defines the class that implements IAutoFunction
        /// </summary>
        public string ClassName{get; set;}

        #endregion

    }
}
