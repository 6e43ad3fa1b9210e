/*
 * Uses reflection to check that CreateZombie has a public instance SetZombie method taking int,
 * ZombieType, float and bool and returning Zombie. It returns false when the method is missing,
 * its parameters differ or it returns another type.
 */
using Il2Cpp;

namespace PvZFusionConnector.Runtime
{
    public static class RuntimeSignatureValidator
    {
        public static bool HasExpectedZombieSignature()
        {
            // With an exact types array, GetMethod matches only this parameter list, so overloads
            // with other parameters are ignored.
            var method = typeof(CreateZombie).GetMethod(
                "SetZombie",
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public,
                binder: null,
                types:
                [
                    typeof(int),
                    typeof(ZombieType),
                    typeof(float),
                    typeof(bool)
                ],
                modifiers: null);
            return method is not null && method.ReturnType == typeof(Zombie);
        }
    }
}
