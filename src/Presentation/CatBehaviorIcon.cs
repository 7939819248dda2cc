/*
 * Defines the five values of the cat behaviour icon enumeration.
 */
namespace SeldeTor.Presentation
{
    public enum CatBehaviorIcon { Interested, Preparing, Noticed, Attacking, Distracted }
}
