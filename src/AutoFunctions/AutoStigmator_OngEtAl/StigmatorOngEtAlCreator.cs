namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl
{
    using AutoFunctionLibrarySem.AutoFunctions.Helpers;
    using AutoFunctionLibrarySem.Interfaces;


    /// <summary>
    /// Class for creating an instance of <see cref="StigmatorOngEtAl"/>.
    /// </summary>
    internal class StigmatorOngEtAlCreator : AutoFunctionCreator
    {
        /// <summary>The name of the class representing an auto function created by this creator.</summary>
        public override string AutoFunctionClassName => NamespaceHelper.GetSimpleName(typeof(StigmatorOngEtAl));

        /// <summary>
        /// Creates an auto function.
        /// </summary>
        /// <returns>An instance of <see cref="StigmatorOngEtAl"/></returns>
        public override IAutoFunction CreateAutoFunction() => new StigmatorOngEtAl();
    }
}
