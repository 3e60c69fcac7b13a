using DeskPet;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeskPet.Tests;

public class LibraryTests
{
    [Fact]
    public void everyDogBreedIsADogAndSwitchingBackRestoresTheCat()
    {
        var dogs = Enum.GetValues<Breed>().Where(b => b.species == Species.dog).ToList();
        // The count pins the breed list; adding a dog breed means changing it.
        Assert.Equal(15, dogs.Count);
        Assert.Contains(Breed.mutt, dogs);
        Assert.Contains(Breed.pug, dogs);
        Assert.Equal(Species.dog, Species.dog.defaultBreed.species);

        // Odd eyes make the coat differ from the default, so switching back must restore the
        // edited coat, not the default one.
        var p = new PetProfile { breed = Breed.siamese, coat = Breed.siamese.defaultCoat with { eyes = EyeColor.odd } };
        var cat = (p.breed, p.coat);
        p.switchSpecies(Species.dog);
        Assert.Equal(Species.dog, p.species);
        p.switchSpecies(Species.cat);
        Assert.Equal(cat, (p.breed, p.coat));
    }

    [Fact]
    public void profileJsonRoundTripsAndFallsBackPerField()
    {
        // Non-default values make the round trip check each field.
        var p = new PetProfile { name = "Rex", breed = Breed.corgi, coat = Breed.corgi.defaultCoat, size = 1.3, followActiveWindow = false };
        p.switchSpecies(Species.cat);
        Assert.Equal(p, PetProfile.fromJSON(p.toJSON()));

        // Two fields are damaged: a wrongly typed name falls back to the default, an unknown
        // preset becomes custom, and other fields survive.
        var damaged = p.toJSON().Replace("\"name\":\"Rex\"", "\"name\":42").Replace("\"preset\":\"balanced\"", "\"preset\":\"grumpy\"");
        var back = PetProfile.fromJSON(damaged)!.Value;
        Assert.Equal(new PetProfile().name, back.name);
        Assert.Equal(PersonalityPreset.custom, back.preset);
        Assert.Equal(p.breed, back.breed);
        Assert.Null(PetProfile.fromJSON("not json"));
    }

    [Fact]
    public void profileStoreKnowsFirstLaunchAndReadsTheSavedProfileBack()
    {
        // Prefs.store is static, so each test sets a fresh store; test parallelization is off for
        // the assembly.
        Prefs.store = new MemoryPrefs();
        var first = new ProfileStore();
        Assert.True(first.isFirstLaunch);
        // Setting profile saves it; the second store must read it back and no longer count as a
        // first launch.
        first.profile = first.profile with { name = "Pixel", breed = Breed.bengal };

        var again = new ProfileStore();
        Assert.False(again.isFirstLaunch);
        Assert.Equal("Pixel", again.profile.name);
        Assert.Equal(Breed.bengal, again.profile.breed);
    }

    [Fact]
    public void aPetFallsOntoTheFloorAndLands()
    {
        var world = new World(new EmptyDesktop());
        var brain = new PetBrain(world, new ProfileStore(new PetProfile()));
        // A new brain starts in the air.
        Assert.Equal(PetBrain.Phys.airborne, brain.phys);
        Sim.run(world, brain, 5);
        Assert.Equal(PetBrain.Phys.grounded, brain.phys);
        // EmptyDesktop's band under the visible frame is a dock along the bottom of the screen.
        Assert.True(brain.testSurfaceKind?.isDock);
        Assert.Equal(world.mainScreen.visibleFrame.minY, brain.pos.y, 1);
    }

    [Fact]
    public void devCommandsDispatchByName()
    {
        string[]? got = null;
        // The registry is static; run gives 0 for no arguments and 2 for an unknown name.
        DevCommands.register("echo", a => { got = a; return 7; });
        Assert.Equal(7, DevCommands.run(["echo", "a", "b"]));
        Assert.Equal(["a", "b"], got);
        Assert.Equal(0, DevCommands.run([]));
        Assert.Equal(2, DevCommands.run(["nope"]));
    }
}

/// Steps a world and a brain the way the pet's controller does each frame.
static class Sim
{
    public static double run(World world, PetBrain brain, double seconds, double now = 0)
    {
        const double dt = 1.0 / 60;
        // A now of 0 means start from the brain's clock; a later now carries on from it.
        if (now == 0) now = brain.now;
        // Fixed 60 Hz steps, so 5 s is about 300 frames.
        for (double t = 0; t < seconds; t += dt)
        {
            now += dt;
            // The world updates before the brain, so the brain sees this frame's windows.
            world.update(now, brain.needsLiveWindows, brain.perchWindowID, brain.isCalm);
            brain.update(dt, now);
        }
        return now;
    }
}
