using Xunit;

namespace DeskPet.Tests;

/// The pet's menu rows and mouse handling, through PetBrain and World as the controller joins them.
public class PetTests
{
    /// <summary>
    /// No windows, so only the floor and the dock are surfaces.
    /// </summary>
    readonly World world = new(new EmptyDesktop()) { testWindows = [] };
    readonly ProfileStore store = new(new PetProfile());
    readonly PetBrain brain;
    double now;

    public PetTests()
    {
        brain = new PetBrain(world, store);
        // Every test starts with the pet landed; now carries the clock forward from here.
        now = Sim.run(world, brain, 4);
        Assert.Equal(PetBrain.Phys.grounded, brain.phys);
    }

    /// <summary>
    /// Time carries on from the last run, so it never goes backwards.
    /// </summary>
    void run(double seconds) => now = Sim.run(world, brain, seconds, now);

    [Fact]
    public void menuCommandsChangeThePet()
    {
        brain.play();
        run(0.5);
        Assert.Equal(PetBrain.Mode.play, brain.mode);
        Assert.True(brain.testToy?.playBall);
        Assert.True(brain.testToy?.alpha > 0.9);

        brain.chill();
        run(0.5);
        Assert.Equal(PetBrain.Mode.chill, brain.mode);

        brain.toggleSleep();
        run(1);
        Assert.True(brain.isAsleep);
        brain.toggleSleep();
        run(0.5);
        Assert.False(brain.isAsleep);
    }

    [Fact]
    public void feedingEatsAndResetsHunger()
    {
        // A clock 8 hours ahead makes the pet hungry; lastFed is then stamped with that clock.
        brain.wallClock = () => DateTime.Now.AddHours(8);
        Assert.True(brain.isHungry);
        brain.feed();
        run(0.5);
        Assert.Equal(CatPose.eat, brain.pose);
        Assert.False(brain.isHungry);
        Assert.True((DateTime.Now.AddHours(8) - store.lastFed).TotalSeconds < 5);
    }

    [Fact]
    public void strokingAPettedPetMakesHearts()
    {
        var r = brain.hitRect();
        double x = r.minX;
        brain.cursorProvider = () => new CGPoint(x, r.midY);
        brain.startPetting();
        // The cursor sweeps edge to edge every 0.05 s, up to 60 strokes (3 s), until hearts
        // appear.
        for (int i = 0; i < 60 && brain.hearts.Count == 0; i++)
        {
            x = i % 2 == 0 ? r.maxX : r.minX;
            run(0.05);
        }
        Assert.NotEmpty(brain.hearts);
    }

    [Fact]
    public void draggingHoldsThePetAndLettingGoDropsIt()
    {
        // 20 points above visualPos lands on the pet's body.
        var p = brain.visualPos + new CGVector(0, 20);
        brain.mouseDown(p);
        brain.mouseDragged(p + new CGVector(40, 200));
        run(0.1);
        Assert.Equal(PetBrain.Phys.held, brain.phys);
        brain.mouseUp(p + new CGVector(40, 200));
        // Letting go drops the pet at once, before any frame runs.
        Assert.Equal(PetBrain.Phys.airborne, brain.phys);
        run(4);
        Assert.Equal(PetBrain.Phys.grounded, brain.phys);
    }

    [Fact]
    public void aPetOverAWindowLandsOnItsTop()
    {
        // The window's top is y = 500 (200 + 300); the pet starts 60 points above it.
        var frame = new CGRect(400, 200, 500, 300);
        world.testWindows = [new TrackedWindow(7, frame, "Notepad", 42)];
        brain.pos = new CGPoint(frame.midX, frame.maxY + 60);
        brain.phys = PetBrain.Phys.airborne;
        run(3);
        Assert.Equal(SurfaceKind.window(7), brain.testSurfaceKind);
        // The perch id is what Sim passes to World.update each frame.
        Assert.Equal(7u, brain.perchWindowID);
    }
}
