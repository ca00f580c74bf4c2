/*
 * Three modes; Normal is zero, so it is the default value.
 */
namespace lordaTix
{
    internal enum SensorMode
    {
        Normal = 0,
        Input = 1,
        Output = 2
    }
}
