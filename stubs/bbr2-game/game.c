/*
 * Stand-in for the game process of the BBR2 connector (006) on Linux: build it as Game_x64 and
 * start it before the connector. Its main module holds, at the offsets the connector's own code
 * names, the track power-up instruction (+0xA39D3), the power-up manager global (+0xD6A948) and the
 * value of the vehicle record vtable (+0xA75D48); the heap holds the manager's hash table with two
 * power-ups (Rocket, Shield), the player's record (PlacedVehicle00) and three rivals, each with an
 * empty power-up slot, and a race stats block whose pointer follows a unique 8-byte signature in
 * the module. It prints the addresses it laid out on one line and then waits to be killed.
 * Build: cc -o <outdir>/Game_x64 stubs/bbr2-game/game.c
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define MODULE_SPAN 0xE00000
#define TRACK_GATE 0xA39D3
#define VTABLE 0xA75D48
#define MANAGER_GLOBAL 0xD6A948
#define STATS_SIGNATURE 0x400000

/* Initialised, so the whole span is part of the executable file's mapping. */
static unsigned char image[MODULE_SPAN] = { 1 };
extern char __executable_start;

static uint32_t fnv1a32(const char *text)
{
    uint32_t hash = 2166136261u;
    for (; *text; text++) hash = (hash ^ (unsigned char)*text) * 16777619u;
    return hash;
}

static uint64_t fnv1a64(const unsigned char *bytes, int length)
{
    uint64_t hash = 14695981039346656037ull;
    for (int i = 0; i < length; i++) hash = (hash ^ bytes[i]) * 1099511628211ull;
    return hash;
}

static unsigned char *at(uintptr_t offset) { return (unsigned char *)&__executable_start + offset; }
static void put64(unsigned char *where, uint64_t value) { memcpy(where, &value, 8); }

int main(void)
{
    uintptr_t base = (uintptr_t)&__executable_start;
    if ((uintptr_t)image > base + TRACK_GATE || (uintptr_t)image + MODULE_SPAN < base + MANAGER_GLOBAL + 8) {
        fprintf(stderr, "module layout does not cover the offsets\n");
        return 1;
    }
    static const unsigned char enabled[] = { 0x80, 0xBB, 0xE4, 0x04, 0x00, 0x00, 0x00 };
    memcpy(at(TRACK_GATE), enabled, sizeof enabled);

    /* Power-up manager: sentinel at +0x58, bucket array at +0x68, mask at +0x80. */
    unsigned char *heap = aligned_alloc(4096, 0x10000);
    memset(heap, 0, 0x10000);
    unsigned char *manager = heap, *buckets = heap + 0x100, *sentinel = heap + 0x300;
    put64(manager + 0x58, (uint64_t)(uintptr_t)sentinel);
    put64(manager + 0x68, (uint64_t)(uintptr_t)buckets);
    put64(manager + 0x80, 0xF);
    put64(at(MANAGER_GLOBAL), (uint64_t)(uintptr_t)manager);
    const char *names[] = { "Rocket", "Shield" };
    for (int i = 0; i < 2; i++) {
        unsigned char *node = heap + 0x400 + i * 0x40, *power = heap + 0x600 + i * 0x100;
        uint32_t name_hash = fnv1a32(names[i]);
        uint64_t bucket = fnv1a64((unsigned char *)&name_hash, 4) & 0xF;
        strcpy((char *)power, names[i]);
        float duration = 8.0f;
        memcpy(power + 144, &duration, 4);
        memcpy(node + 16, &name_hash, 4);
        put64(node + 24, (uint64_t)(uintptr_t)power);
        unsigned char *slot = buckets + bucket * 16;
        uint64_t first;
        memcpy(&first, slot + 8, 8);
        put64(node + 8, first ? first : (uint64_t)(uintptr_t)sentinel);
        if (!first) put64(slot, (uint64_t)(uintptr_t)node);
        put64(slot + 8, (uint64_t)(uintptr_t)node);
    }

    /* Vehicles: the record holds the vtable value, the vehicle pointer and the slot at +16; the
       vehicle holds its marker at +52, its definition at +400, its record at +648 and its race
       position at +1888. */
    unsigned char *definition = heap + 0xA00;
    float multiplier = 1.5f;
    memcpy(definition + 316, &multiplier, 4);
    unsigned char *records = heap + 0x1000;
    uintptr_t player_record = 0;
    for (int i = 0; i < 4; i++) {
        unsigned char *record = records + i * 0x40, *vehicle = heap + 0x2000 + i * 0x800;
        int position = 4 - i;
        put64(record, base + VTABLE);
        put64(record + 8, (uint64_t)(uintptr_t)vehicle);
        sprintf((char *)vehicle + 52, "PlacedVehicle%02d", i);
        put64(vehicle + 400, (uint64_t)(uintptr_t)definition);
        put64(vehicle + 648, (uint64_t)(uintptr_t)record);
        memcpy(vehicle + 1888, &position, 4);
        if (i == 0) player_record = (uintptr_t)record;
    }

    /* Race stats: an 8-byte signature made at run time, so it stands once in the module, followed
       by the pointer to the block; the block's float at +16 is the boost fuel. */
    unsigned char *stats = heap + 0x4000;
    float fuel = 25.0f;
    memcpy(stats + 16, &fuel, 4);
    for (int i = 0; i < 8; i++) at(STATS_SIGNATURE)[i] = (unsigned char)(0x03 + i * 0x11);
    put64(at(STATS_SIGNATURE + 8), (uint64_t)(uintptr_t)stats);

    printf("ready base=0x%lX player_slot=0x%lX rival_slot=0x%lX fuel=0x%lX\n", (unsigned long)base,
           (unsigned long)(player_record + 16), (unsigned long)((uintptr_t)records + 0x40 + 16),
           (unsigned long)((uintptr_t)stats + 16));
    fflush(stdout);
    for (;;) pause();
}
