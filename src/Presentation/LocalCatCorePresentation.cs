namespace SeldeTor.Presentation
{
    public enum PropPresentationKind { Mouse, WorldLaser, HeldLaser, Packet, Car, Zipline }
    public enum CatBehaviorIcon { Interested, Preparing, Noticed, Attacking, Distracted }
}
