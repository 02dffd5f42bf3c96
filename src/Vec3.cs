/*
 * Immutable float 3D vector with value equality.
 */
namespace MegabonkLevels;
public readonly record struct Vec3(float X, float Y, float Z);
