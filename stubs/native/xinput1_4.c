/* Stand-in for Windows' xinput1_4.dll (XInputGetState only), built as libxinput1_4.so for Mono.
 * No controller device exists here: slot 0 holds a pretend controller whose stick is held moving,
 * so its packet number advances every 4 ms; the other slots answer ERROR_DEVICE_NOT_CONNECTED.
 * It only reports state; the controller check computes every gap and percentile itself. */
#include <math.h>
#include <stdint.h>
#include <time.h>

typedef struct { uint16_t buttons; uint8_t left_trigger, right_trigger; int16_t lx, ly, rx, ry; } gamepad;
typedef struct { uint32_t packet; gamepad pad; } xinput_state;

#define ERROR_DEVICE_NOT_CONNECTED 1167u

uint32_t XInputGetState(uint32_t index, xinput_state *state)
{
    if (index != 0) return ERROR_DEVICE_NOT_CONNECTED;
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    double ms = now.tv_sec * 1000.0 + now.tv_nsec / 1e6;
    state->packet = (uint32_t)(ms / 4);
    state->pad = (gamepad){0};
    /* The stick circles once a second: each new packet carries a new position. */
    state->pad.lx = (int16_t)(30000 * cos(ms / 1000.0 * 2 * M_PI));
    state->pad.ly = (int16_t)(30000 * sin(ms / 1000.0 * 2 * M_PI));
    return 0;
}
