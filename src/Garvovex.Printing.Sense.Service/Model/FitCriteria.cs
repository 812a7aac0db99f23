/*
 * Lists sizing modes; CurrentSize is 0, so it is the value of an unset field.
 */
namespace Garvovex.Printing.Sense.Service.Model
{
    public enum FitCriteria
    {
        CurrentSize = 0,
        BestFitPreserveAspectRatio = 1,
        BestFitNoPreserveAspectRatio = 2
    }
}
