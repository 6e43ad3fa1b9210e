/*
 * Stand-in for the Dolphin emulator with a game running, for the Strikers connector on Linux.
 * Built as an executable named Dolphin (the process name the connector looks for), it maps a
 * shared 24 MiB region as the console's MEM1 (game address 0x80000000) holding a disc header
 * and a match: the game, clock, team, HUD pointers and the item-handout word at the addresses the
 * connector reads. While the match is in play the clock's timer advances by its time scale.
 * Usage: Dolphin [--game-id G4QP01] [--state 4]   (state 4 = in play, 0 = before the match)
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/mman.h>

#define RAM_SIZE 0x01800000u
static uint8_t *ram;

static uint8_t *at(uint32_t address) { return ram + (address - 0x80000000u); }

static void put32(uint32_t address, uint32_t value)
{
    uint8_t *p = at(address);
    p[0] = value >> 24; p[1] = value >> 16; p[2] = value >> 8; p[3] = value;
}

static uint32_t get32(uint32_t address)
{
    uint8_t *p = at(address);
    return (uint32_t)p[0] << 24 | (uint32_t)p[1] << 16 | (uint32_t)p[2] << 8 | p[3];
}

static void putf(uint32_t address, float value) { uint32_t v; memcpy(&v, &value, 4); put32(address, v); }
static float getf(uint32_t address) { uint32_t v = get32(address); float f; memcpy(&f, &v, 4); return f; }

enum { GAME = 0x80400000u, CLOCK = 0x80400100u, TEAM0 = 0x80400200u, TEAM1 = 0x80400300u,
       HUD_MANAGER = 0x80400400u, HUD = 0x80401000u };

int main(int argc, char **argv)
{
    const char *gameId = "G4QP01";
    int state = 4;
    for (int i = 1; i + 1 < argc; i++) {
        if (!strcmp(argv[i], "--game-id")) gameId = argv[++i];
        else if (!strcmp(argv[i], "--state")) state = atoi(argv[++i]);
    }

    ram = mmap(NULL, RAM_SIZE, PROT_READ | PROT_WRITE, MAP_SHARED | MAP_ANONYMOUS, -1, 0);
    if (ram == MAP_FAILED) { perror("mmap"); return 1; }

    memcpy(ram, gameId, strlen(gameId) < 6 ? strlen(gameId) : 6);
    put32(0x8000001Cu, 0xC2339F3Du);

    put32(0x80371368u, GAME);
    put32(GAME + 12, CLOCK);
    putf(GAME + 28, 300.0f);              /* match length */
    put32(GAME + 36, (uint32_t)state);
    ram[GAME + 66 - 0x80000000u] = 0;     /* sudden death */

    putf(CLOCK + 4, 1.0f);                /* time scale */
    putf(CLOCK + 8, 60.0f);               /* elapsed time */
    putf(CLOCK + 12, 300.0f);             /* end time */

    uint32_t teams[2] = { TEAM0, TEAM1 };
    for (int t = 0; t < 2; t++) {
        put32(0x8037136Cu + 4u * t, teams[t]);
        put32(teams[t] + 60, 0);          /* current slot */
        put32(teams[t] + 64, 0);          /* score */
        for (int s = 0; s < 2; s++) put32(teams[t] + 68 + 12 * s, 0xFFFFFFFFu); /* empty slot */
    }

    put32(0x80371520u, HUD_MANAGER);      /* widget manager: four widgets, the HUD (id 67) last */
    put32(HUD_MANAGER + 4, 4);
    for (int w = 0; w < 4; w++) {
        put32(HUD_MANAGER + 8 + 4 * w, w == 3 ? 67 : 10 + w);
        put32(HUD_MANAGER + 136 + 4 * w, HUD + 0x100 * w);
    }

    put32(0x80065CF4u, 0x4BFFE1A5u);      /* the game's own item handout call */

    printf("Dolphin stand-in: pid %d, game %s, state %d\n", getpid(), gameId, state);
    fflush(stdout);
    for (;;) {
        usleep(100000);
        uint32_t now = get32(GAME + 36);
        if (now == 4 || now == 5) {
            float timer = getf(CLOCK + 8) + 0.1f * getf(CLOCK + 4);
            putf(CLOCK + 8, timer < getf(GAME + 28) ? timer : getf(GAME + 28));
        }
    }
}
