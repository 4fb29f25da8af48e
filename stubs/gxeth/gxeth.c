/*
 * Stand-in for the camera and its native library gxeth.dll, on machines that have neither.
 * Built by the drivers' build into libgxeth.so, which Mono loads for DllImport "gxeth.dll".
 * It simulates two cameras, a monochrome and a colour one: their parameters, the cooler,
 * exposures whose images are computed from the chip position and the exposure, the filter
 * wheel and the guide port. Only the functions that the drivers call are here; every one
 * returns 0 (failure) for a handle that is not open.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <time.h>

#define CAMERAS 2
#define FILTERS 5
#define READ_MODES 3
#define AMBIENT 18.0f       /* degrees Celsius around the camera */
#define CAMERA_BODY 23.0f   /* the camera's electronics run warmer */
#define COOLER_DELTA 45.0f  /* the furthest the cooler takes the chip below ambient */

typedef struct {
    uint32_t id;
    const char *description, *chip;
    uint32_t width, depth, pixel_nm, max_bin, min_exposure_us, line_time_us;
    uint32_t max_heating, max_gain;   /* 0: the camera has none */
    int colour, x_odd, y_odd, shutter, preflash, gain, gps;
    float electrons_per_adu;
} model;

static const model models[CAMERAS] = {
    { 1234, "ETH G1 mono", "Monochrome CCD", 768, 512, 9000, 4, 1000, 120,
      0, 0, 0, 0, 0, 1, 1, 0, 0, 1.5f },
    { 5678, "ETH G1 colour", "Colour CCD, RGGB", 1280, 960, 3750, 2, 100, 30,
      10, 4000, 1, 1, 0, 0, 1, 1, 1, 0.35f },
};

static const char *read_modes[READ_MODES] = { "Normal", "Low noise", "Preview" };
static const struct { const char *name; uint32_t colour; int32_t offset; } filters[FILTERS] = {
    { "Luminance", 0xFFFFFF, 0 }, { "Red", 0xFF0000, 12 }, { "Green", 0x00FF00, 8 },
    { "Blue", 0x0000FF, -6 }, { "H-alpha", 0xC00000, 25 },
};

typedef struct {
    int open;
    float set_point, ramp;
    uint32_t bin_x, bin_y, filter, gain;
    int read_mode, heating, fan;
    double preflash;
    uint32_t preflash_clears;
    /* the exposure: started, still running, with data to read */
    int exposing, has_data, light, x, y, w, d;
    uint32_t exp_bin_x, exp_bin_y;
    double start, duration, taken;
    struct timespec utc_start;
    double move_end;   /* when the guide port's move ends */
} state;

static state cameras[CAMERAS];

static double now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

/* The open camera behind a handle (its index + 1), or NULL. */
static state *find(uint64_t handle)
{
    if (handle < 1 || handle > CAMERAS || !cameras[handle - 1].open)
        return NULL;
    return &cameras[handle - 1];
}

/* Opens a function on a camera: s, its state, and m, its model; a closed handle fails. */
#define CAMERA(handle) state *s = find(handle); \
    if (!s) \
        return 0; \
    const model *m __attribute__((unused)) = &models[(handle) - 1]

static float chip_temperature(const state *s)
{
    float lowest = AMBIENT - COOLER_DELTA;
    return s->set_point < lowest ? lowest : s->set_point > AMBIENT ? AMBIENT : s->set_point;
}

static float power_utilization(const state *s)
{
    return (AMBIENT - chip_temperature(s)) / COOLER_DELTA;
}

/* Ends an exposure whose time has passed. */
static void advance(state *s)
{
    if (s->exposing && now() - s->start >= s->duration) {
        s->exposing = 0;
        s->has_data = 1;
        s->taken = s->duration;
    }
}

void Enumerate(void (*callback)(uint32_t id))
{
    for (int i = 0; i < CAMERAS; i++)
        callback(models[i].id);
}

uint64_t Initialize(uint32_t id)
{
    for (int i = 0; i < CAMERAS; i++) {
        if (models[i].id != id)
            continue;
        if (!cameras[i].open) {
            memset(&cameras[i], 0, sizeof cameras[i]);
            cameras[i].open = 1;
            cameras[i].set_point = AMBIENT;
            cameras[i].bin_x = cameras[i].bin_y = 1;
        }
        return i + 1;
    }
    return 0;
}

void Release(uint64_t handle)
{
    state *s = find(handle);
    if (s)
        s->open = 0;
}

unsigned char GetBooleanParameter(uint64_t handle, uint32_t index, unsigned char *value)
{
    CAMERA(handle);
    switch (index) {
    case 0: case 4: case 5: case 7: *value = 1; break;  /* connected, cooler, fan, guide port */
    case 3: *value = m->shutter; break;
    case 9: *value = m->preflash; break;
    case 13: *value = m->gain; break;
    case 15: case 65536: *value = 0; break;  /* read before close, power read apart */
    case 16: *value = m->gps; break;
    case 128: *value = m->colour; break;
    case 131: *value = m->x_odd; break;
    case 132: *value = m->y_odd; break;
    default: return 0;
    }
    return 1;
}

unsigned char GetIntegerParameter(uint64_t handle, uint32_t index, uint32_t *value)
{
    CAMERA(handle);
    switch (index) {
    case 1: *value = m->width; break;
    case 2: *value = m->depth; break;
    case 3: case 4: *value = m->pixel_nm; break;
    case 5: case 6: *value = m->max_bin; break;
    case 8: *value = FILTERS; break;
    case 9: *value = m->min_exposure_us; break;
    case 10: *value = 3600000; break;          /* ms */
    case 12: *value = 0; break;                /* default read mode */
    case 13: *value = READ_MODES - 1; break;   /* preview read mode */
    case 14: *value = m->max_heating; break;
    case 15: *value = 3; break;                /* fan speeds */
    case 16: *value = m->max_gain; break;
    case 18: *value = m->line_time_us; break;
    default: return 0;
    }
    return 1;
}

unsigned char GetStringParameter(uint64_t handle, uint32_t index, int32_t high, char *text)
{
    CAMERA(handle);
    const char *value = index == 0 ? m->description : index == 1 ? "Northstar Optics"
                      : index == 3 ? m->chip : NULL;
    if (!value)
        return 0;
    snprintf(text, high + 1, "%s", value);
    return 1;
}

unsigned char GetValue(uint64_t handle, uint32_t index, float *value)
{
    CAMERA(handle);
    switch (index) {
    case 0: *value = chip_temperature(s); break;
    case 1: *value = AMBIENT + 10 * power_utilization(s); break;  /* heat sink */
    case 2: *value = CAMERA_BODY; break;
    case 11: *value = power_utilization(s); break;
    case 20: *value = m->electrons_per_adu; break;
    default: return 0;
    }
    return 1;
}

unsigned char EnumerateReadModes(uint64_t handle, int32_t index, int32_t high, char *text)
{
    CAMERA(handle);
    if (index < 0 || index >= READ_MODES)
        return 0;
    snprintf(text, high + 1, "%s", read_modes[index]);
    return 1;
}

unsigned char EnumerateFilters2(uint64_t handle, uint32_t index, int32_t high, char *text,
                                uint32_t *colour, int32_t *offset)
{
    CAMERA(handle);
    if (index >= FILTERS)
        return 0;
    snprintf(text, high + 1, "%s", filters[index].name);
    *colour = filters[index].colour;
    *offset = filters[index].offset;
    return 1;
}

unsigned char SetReadMode(uint64_t handle, int32_t mode)
{
    CAMERA(handle);
    if (mode < 0 || mode >= READ_MODES)
        return 0;
    s->read_mode = mode;
    return 1;
}

unsigned char SetBinning(uint64_t handle, uint32_t x, uint32_t y)
{
    CAMERA(handle);
    if (x < 1 || y < 1 || x > m->max_bin || y > m->max_bin)
        return 0;
    s->bin_x = x;
    s->bin_y = y;
    return 1;
}

unsigned char SetFilter(uint64_t handle, uint32_t index)
{
    CAMERA(handle);
    if (index >= FILTERS)
        return 0;
    s->filter = index;
    return 1;
}

void SetTemperature(uint64_t handle, float temperature)
{
    state *s = find(handle);
    if (s)
        s->set_point = temperature;
}

void SetTemperatureRamp(uint64_t handle, float ramp)
{
    state *s = find(handle);
    if (s)
        s->ramp = ramp;
}

void SetGain(uint64_t handle, uint32_t gain)
{
    state *s = find(handle);
    if (s && gain <= models[handle - 1].max_gain)
        s->gain = gain;
}

unsigned char SetWindowHeating(uint64_t handle, unsigned char heating)
{
    CAMERA(handle);
    if (heating > m->max_heating)
        return 0;
    s->heating = heating;
    return 1;
}

unsigned char SetPreflash(uint64_t handle, double seconds, uint32_t clears)
{
    CAMERA(handle);
    if (!m->preflash)
        return 0;
    s->preflash = seconds;
    s->preflash_clears = clears;
    return 1;
}

unsigned char SetFan(uint64_t handle, unsigned char speed)
{
    CAMERA(handle);
    if (speed > 3)
        return 0;
    s->fan = speed;
    return 1;
}

/* x, y, w and d are in binned pixels; y counts rows from the camera's own edge. */
unsigned char StartExposure(uint64_t handle, double seconds, unsigned char light,
                            int32_t x, int32_t y, int32_t w, int32_t d)
{
    CAMERA(handle);
    if (seconds < 0 || x < 0 || y < 0 || w < 1 || d < 1
        || (uint32_t)(x + w) * s->bin_x > m->width || (uint32_t)(y + d) * s->bin_y > m->depth)
        return 0;
    s->exposing = 1;
    s->has_data = 0;
    s->light = light;
    s->x = x; s->y = y; s->w = w; s->d = d;
    s->exp_bin_x = s->bin_x;
    s->exp_bin_y = s->bin_y;
    s->duration = seconds;
    s->start = now();
    clock_gettime(CLOCK_REALTIME, &s->utc_start);
    return 1;
}

/* Ends the exposure at once; the abort flag drops its data. */
void EndExposure(uint64_t handle, unsigned char shutter, unsigned char abort)
{
    state *s = find(handle);
    if (!s)
        return;
    (void)shutter;
    if (s->exposing) {
        double elapsed = now() - s->start;
        s->exposing = 0;
        s->has_data = 1;
        s->taken = elapsed < s->duration ? elapsed : s->duration;
    }
    if (abort)
        s->has_data = 0;
}

unsigned char ImageReady(uint64_t handle, unsigned char *ready)
{
    CAMERA(handle);
    advance(s);
    *ready = !s->exposing && s->has_data;
    return 1;
}

/* One binned pixel: a bias, and what light or dark current gathered over the exposure. The
   light grows across the chip, away from its first column and from the camera's own edge. */
static uint16_t pixel(const state *s, int i, int j)
{
    uint32_t cx = (s->x + i) * s->exp_bin_x, cy = (s->y + j) * s->exp_bin_y;
    double rate = s->light ? 200 + cx + 2 * cy : 3;   /* ADU/s, unbinned */
    double value = 100 + rate * s->exp_bin_x * s->exp_bin_y * s->taken;
    return value > 65535 ? 65535 : (uint16_t)value;
}

unsigned char ReadImage(uint64_t handle, uint32_t bytes, uint16_t *buffer)
{
    CAMERA(handle);
    advance(s);
    if (s->exposing || !s->has_data || bytes / 2 < (uint32_t)(s->w * s->d))
        return 0;
    for (int j = 0; j < s->d; j++)
        for (int i = 0; i < s->w; i++)
            buffer[j * s->w + i] = pixel(s, i, j);
    return 1;
}

/* The exposure's UTC start, on the camera with a GPS receiver. */
unsigned char GetImageTimeStamp(uint64_t handle, int32_t *year, int32_t *month, int32_t *day,
                                int32_t *hour, int32_t *minute, double *second)
{
    CAMERA(handle);
    if (!m->gps || s->utc_start.tv_sec == 0)
        return 0;
    struct tm t;
    gmtime_r(&s->utc_start.tv_sec, &t);
    *year = t.tm_year + 1900;
    *month = t.tm_mon + 1;
    *day = t.tm_mday;
    *hour = t.tm_hour;
    *minute = t.tm_min;
    *second = t.tm_sec + s->utc_start.tv_nsec / 1e9;
    return 1;
}

/* Durations in ms; the sign gives the direction. The axes move together. */
unsigned char MoveTelescope(uint64_t handle, int16_t ra_ms, int16_t dec_ms)
{
    CAMERA(handle);
    int ra = ra_ms < 0 ? -ra_ms : ra_ms, dec = dec_ms < 0 ? -dec_ms : dec_ms;
    s->move_end = now() + (ra > dec ? ra : dec) / 1000.0;
    return 1;
}

unsigned char MoveInProgress(uint64_t handle, unsigned char *moving)
{
    CAMERA(handle);
    *moving = now() < s->move_end;
    return 1;
}
