/*
 * Records a gun's chamber, charge, slide lock and magazine contents over time. Freeze disables the
 * gun component and remembers whether it was enabled. Apply picks the earlier recorded sample
 * without blending. Release writes that state back only on commit, and it restores the enabled
 * flag on both commit and cancel.
 */
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using UnityEngine;

namespace WristRewind.Tracks;

internal readonly record struct GunState(
    bool Loaded,
    bool Charged,
    bool Locked,
    CartridgeData Cartridge,
    MagazineState Magazine,
    int Rounds,
    CartridgeData MagazineCartridge);

internal sealed class GunTrack : Track<GunState>
{
    private readonly Gun gun;
    private GunState selected;
    private bool frozen;
    /// <summary>
    /// The gun's enabled flag from before the freeze.
    /// </summary>
    private bool enabled;

    public GunTrack(Gun gun, int capacity)
        : base(capacity, gun)
        => this.gun = gun;

    protected override GunState Read()
    {
        var magazine = gun.MagazineState;
        return new GunState(
            gun.isLoaded,
            gun.isCharged,
            gun.isSlideLockedOnEmpty,
            gun.chamberedCartridge,
            magazine,
            magazine != null ? magazine.AmmoCount : 0,
            magazine?.GetCartridgeData());
    }

    public override void Freeze()
    {
        if (!Alive || frozen)
        {
            return;
        }
        selected = Read();
        enabled = gun.enabled;
        frozen = true;
        gun.enabled = false;
    }

    public override void Apply(double time)
    {
        if (!Alive || !frozen)
        {
            return;
        }
        gun.enabled = false;
        // Discrete state is not blended, so only the earlier sample is used; if sampling fails,
        // the previous selection stays.
        if (History.Sample(time, out var before, out _, out _))
        {
            selected = before;
        }
    }

    public override void Release(bool commit, double time)
    {
        if (Owned && frozen && commit)
        {
            gun.isLoaded = selected.Loaded;
            gun.isCharged = selected.Charged;
            gun.isSlideLockedOnEmpty = selected.Locked;
            gun.chamberedCartridge = selected.Cartridge;
            // Held trigger state must not carry past the rewind.
            gun.isTriggerPressed = gun.isTriggerPulled = gun.isFiring = false;
            var magazine = gun.MagazineState;
            // The magazine is refilled only if it is the same native object as the one recorded
            // (compared by Pointer) and its round count differs.
            if (magazine != null
                && selected.Magazine != null
                && magazine.Pointer == selected.Magazine.Pointer
                && selected.MagazineCartridge != null
                && magazine.AmmoCount != selected.Rounds)
            {
                magazine.Initialize(selected.MagazineCartridge, selected.Rounds);
            }
        }
        // Restored on cancel too, so the gun is never left disabled.
        if (Owned && frozen)
        {
            gun.enabled = enabled;
        }
        frozen = false;
        base.Release(commit, time);
    }

    public override void Dispose()
    {
        Release(false, 0);
        base.Dispose();
    }
}
