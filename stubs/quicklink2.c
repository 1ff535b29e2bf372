/* Stand-in for EyeTech's QuickLink2 device library (QuickLink2.dll), used only by the example program.
   It is not the real library and drives no device: one pretend eye tracker, ID 1, whose gaze is the mouse
   pointer plus the applied calibration's bias, and whose camera picture is a small grey image with two eyes.
   It exports the 26 functions that TM5Imports declares, with the same values and struct layouts. */
#include <windows.h>
#include <math.h>
#include <stdbool.h>
#include <stdio.h>
#include <string.h>

#define QLAPI __declspec(dllexport) QLError __stdcall

typedef enum {
    QL_ERROR_OK = 0,
    QL_ERROR_INVALID_DEVICE_ID = 1,
    QL_ERROR_INVALID_SETTINGS_ID = 2,
    QL_ERROR_INVALID_CALIBRATION_ID = 3,
    QL_ERROR_INVALID_TARGET_ID = 4,
    QL_ERROR_INVALID_PATH = 6,
    QL_ERROR_TIMEOUT_ELAPSED = 9,
    QL_ERROR_INTERNAL_ERROR = 10,
    QL_ERROR_BUFFER_TOO_SMALL = 11,
    QL_ERROR_CALIBRATION_NOT_INITIALIZED = 12,
    QL_ERROR_DEVICE_NOT_STARTED = 13,
    QL_ERROR_NOT_SUPPORTED = 14,
    QL_ERROR_NOT_FOUND = 15
} QLError;

typedef enum {
    QL_CALIBRATION_STATUS_OK = 0,
    QL_CALIBRATION_STATUS_CALIBRATING = 1,
    QL_CALIBRATION_STATUS_NO_DATA = 4
} QLCalibrationStatus;

typedef enum {
    QL_CALIBRATION_TYPE_5 = 0,
    QL_CALIBRATION_TYPE_9 = 1,
    QL_CALIBRATION_TYPE_16 = 2,
    QL_CALIBRATION_TYPE_USERDRIVEN_9 = 3
} QLCalibrationType;

typedef enum {
    QL_EYE_TYPE_LEFT = 0,
    QL_EYE_TYPE_RIGHT = 1
} QLEyeType;

/* QLDeviceEyesToUse: left 0, right 1 (the same as QLEyeType), both 2 */
#define QL_DEVICE_EYES_TO_USE_LEFT_OR_RIGHT 2

typedef struct { float x; float y; } QLXYPairFloat;
typedef struct { int x; int y; int width; int height; } QLRectInt;
typedef struct { int targetId; float x; float y; } QLCalibrationTarget;
typedef struct { float x; float y; float score; } QLCalibrationScore;

typedef struct {
    unsigned char *PixelData;
    int Width;
    int Height;
    double Timestamp;
    int Gain;
    long FrameNumber;
    QLRectInt ROI;
    float ScaleFactor;
    void *Reserved[13];
} QLImageData;

typedef struct {
    bool Found;
    bool Calibrated;
    float PupilDiameter;
    QLXYPairFloat Pupil;
    QLXYPairFloat Glint0;
    QLXYPairFloat Glint1;
    QLXYPairFloat GazePoint;
    void *Reserved[16];
} QLEyeData;

typedef struct {
    bool Valid;
    float x;
    float y;
    float LeftWeight;
    float RightWeight;
    void *Reserved[16];
} QLWeightedGazePoint;

typedef struct {
    QLImageData ImageData;
    QLEyeData LeftEye;
    QLEyeData RightEye;
    QLWeightedGazePoint WeightedGazePoint;
    float Focus;
    float Distance;
    int Bandwidth;
    int DeviceId;
    void *Reserved[15];
} QLFrameData;

_Static_assert(sizeof(QLImageData) == 160, "QLImageData");
_Static_assert(sizeof(QLEyeData) == 168, "QLEyeData");
_Static_assert(sizeof(QLWeightedGazePoint) == 152, "QLWeightedGazePoint");
_Static_assert(sizeof(QLFrameData) == 784, "QLFrameData");

#define DEVICE_ID 1
#define FRAME_INTERVAL 33
#define IMAGE_WIDTH 160
#define IMAGE_HEIGHT 120
#define MAX_SETTINGS 16
#define MAX_VALUES 32
#define MAX_CALIBRATIONS 64
#define MAX_TARGETS 16
#define FOCUS_RADIUS 10.0f

typedef struct {
    char name[64];
    int value;
} SettingValue;

typedef struct {
    int count;
    SettingValue values[MAX_VALUES];
} Settings;

typedef struct {
    QLXYPairFloat target;
    int targetId;
    ULONGLONG calibrateUntil;
    bool calibrating;
    bool sampled;
    QLXYPairFloat sample[2];
} Target;

typedef struct {
    QLCalibrationType type;
    int targetCount;
    Target targets[MAX_TARGETS];
    QLXYPairFloat bias[2];
} Calibration;

static bool s_started = false;
static int s_eyesToUse = QL_DEVICE_EYES_TO_USE_LEFT_OR_RIGHT;
static QLXYPairFloat s_bias[2];
static ULONGLONG s_lastFrameTime = 0;
static unsigned char s_pixels[IMAGE_WIDTH * IMAGE_HEIGHT];
/* Where the pupils are drawn: the camera sees the face mirrored, so the left eye is on the right. */
static const QLXYPairFloat s_pupils[2] = { { 104, 60 }, { 56, 60 } };

/* Calibration margins in percent of the screen: left, right, top, bottom. */
static int s_margins[4];
static const char *s_marginNames[4] = {
    "SystemCalibrationMarginLeft", "SystemCalibrationMarginRight",
    "SystemCalibrationMarginTop", "SystemCalibrationMarginBottom"
};
static const char *s_deviceSettingNames[4] = {
    "DeviceDownsampleScaleFactor", "DeviceCalibrateEnabled",
    "DeviceGazePointFilterMode", "DeviceImageProcessingEyesToUse"
};

/* Settings and calibration containers; ID n is the element n - 1. */
static Settings s_settings[MAX_SETTINGS];
static int s_settingsCount = 0;
static Calibration s_calibrations[MAX_CALIBRATIONS];
static int s_calibrationCount = 0;

static Settings *FindSettings(int id)
{
    return (id >= 1 && id <= s_settingsCount) ? &s_settings[id - 1] : NULL;
}

static Calibration *FindCalibration(int id)
{
    return (id >= 1 && id <= s_calibrationCount) ? &s_calibrations[id - 1] : NULL;
}

/* Finds a target of a calibration container; answers the matching error when either is unknown. */
static QLError FindTarget(int calibrationId, int targetId, Target **target)
{
    Calibration *calibration = FindCalibration(calibrationId);
    if (calibration == NULL) {
        return QL_ERROR_INVALID_CALIBRATION_ID;
    }
    for (int i = 0; i < calibration->targetCount; i++) {
        if (calibration->targets[i].targetId == targetId) {
            *target = &calibration->targets[i];
            return QL_ERROR_OK;
        }
    }
    return QL_ERROR_INVALID_TARGET_ID;
}

/* Looks a value up by name; returns whether the container holds it. */
static bool GetSettingValue(const Settings *settings, const char *name, int *value)
{
    for (int i = 0; i < settings->count; i++) {
        if (strcmp(settings->values[i].name, name) == 0) {
            *value = settings->values[i].value;
            return true;
        }
    }
    return false;
}

static QLError SetSettingValue(int settingsId, const char *name, int value)
{
    Settings *settings = FindSettings(settingsId);
    if (settings == NULL) {
        return QL_ERROR_INVALID_SETTINGS_ID;
    }
    for (int i = 0; i < settings->count; i++) {
        if (strcmp(settings->values[i].name, name) == 0) {
            settings->values[i].value = value;
            return QL_ERROR_OK;
        }
    }
    if (settings->count == MAX_VALUES || strlen(name) >= sizeof settings->values[0].name) {
        return QL_ERROR_INTERNAL_ERROR;
    }
    strcpy(settings->values[settings->count].name, name);
    settings->values[settings->count].value = value;
    settings->count++;
    return QL_ERROR_OK;
}

static bool EyeFound(int eye)
{
    return s_eyesToUse == QL_DEVICE_EYES_TO_USE_LEFT_OR_RIGHT || s_eyesToUse == eye;
}

/* The gaze of each eye: the mouse pointer on the primary screen in percent, plus the applied bias. */
static void GetGaze(QLXYPairFloat gaze[2])
{
    POINT cursor;
    GetCursorPos(&cursor);
    for (int eye = 0; eye < 2; eye++) {
        gaze[eye].x = cursor.x * 100.0f / GetSystemMetrics(SM_CXSCREEN) + s_bias[eye].x;
        gaze[eye].y = cursor.y * 100.0f / GetSystemMetrics(SM_CYSCREEN) + s_bias[eye].y;
    }
}

/* The gaze of the found eyes, averaged; returns how many eyes were found. */
static int GetWeightedGaze(const QLXYPairFloat gaze[2], QLXYPairFloat *weighted)
{
    int found = 0;
    weighted->x = 0;
    weighted->y = 0;
    for (int eye = 0; eye < 2; eye++) {
        if (EyeFound(eye)) {
            weighted->x += gaze[eye].x;
            weighted->y += gaze[eye].y;
            found++;
        }
    }
    if (found > 0) {
        weighted->x /= found;
        weighted->y /= found;
    }
    return found;
}

static void FillCircle(float cx, float cy, float radius, unsigned char value)
{
    for (int y = 0; y < IMAGE_HEIGHT; y++) {
        for (int x = 0; x < IMAGE_WIDTH; x++) {
            if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= radius * radius) {
                s_pixels[y * IMAGE_WIDTH + x] = value;
            }
        }
    }
}

static QLXYPairFloat Offset(QLXYPairFloat point, float x, float y)
{
    QLXYPairFloat result = { point.x + x, point.y + y };
    return result;
}

QLAPI QLDevice_Stop_All(void)
{
    s_started = false;
    return QL_ERROR_OK;
}

QLAPI QLDevice_Enumerate(int *numDevices, int *deviceBuffer)
{
    int capacity = *numDevices;
    *numDevices = 1;
    if (capacity < 1) {
        return QL_ERROR_BUFFER_TOO_SMALL;
    }
    deviceBuffer[0] = DEVICE_ID;
    return QL_ERROR_OK;
}

QLAPI QLDevice_ImportLastSettings(int device)
{
    return device == DEVICE_ID ? QL_ERROR_OK : QL_ERROR_INVALID_DEVICE_ID;
}

QLAPI QLDevice_IsSettingSupported(int device, const char *settingName)
{
    if (device != DEVICE_ID) {
        return QL_ERROR_INVALID_DEVICE_ID;
    }
    for (int i = 0; i < 4; i++) {
        if (strcmp(settingName, s_deviceSettingNames[i]) == 0) {
            return QL_ERROR_OK;
        }
    }
    return QL_ERROR_NOT_SUPPORTED;
}

QLAPI QLDevice_ImportSettings(int device, int settingsId)
{
    Settings *settings = FindSettings(settingsId);
    if (device != DEVICE_ID) {
        return QL_ERROR_INVALID_DEVICE_ID;
    }
    if (settings == NULL) {
        return QL_ERROR_INVALID_SETTINGS_ID;
    }
    GetSettingValue(settings, "DeviceImageProcessingEyesToUse", &s_eyesToUse);
    return QL_ERROR_OK;
}

QLAPI QLDevice_SetPassword(int device, const char *password)
{
    return device == DEVICE_ID ? QL_ERROR_OK : QL_ERROR_INVALID_DEVICE_ID;
}

QLAPI QLDevice_ApplyLastCalibration(int device)
{
    return device == DEVICE_ID ? QL_ERROR_OK : QL_ERROR_INVALID_DEVICE_ID;
}

QLAPI QLDevice_Start(int device)
{
    if (device != DEVICE_ID) {
        return QL_ERROR_INVALID_DEVICE_ID;
    }
    s_started = true;
    return QL_ERROR_OK;
}

QLAPI QLDevice_GetFrame(int device, int waitTime, QLFrameData *frame)
{
    if (device != DEVICE_ID) {
        return QL_ERROR_INVALID_DEVICE_ID;
    }
    if (!s_started) {
        return QL_ERROR_DEVICE_NOT_STARTED;
    }

    /* About 30 frames a second. */
    ULONGLONG now = GetTickCount64();
    ULONGLONG due = s_lastFrameTime + FRAME_INTERVAL;
    if (now < due) {
        if (due - now > (ULONGLONG)waitTime) {
            Sleep(waitTime);
            return QL_ERROR_TIMEOUT_ELAPSED;
        }
        Sleep((DWORD)(due - now));
    }
    s_lastFrameTime = GetTickCount64();

    /* The picture: a grey face, two eyes, each with a dark pupil and two bright glints. */
    memset(s_pixels, 70, sizeof s_pixels);
    memset(frame, 0, sizeof *frame);
    QLEyeData *eyes[2] = { &frame->LeftEye, &frame->RightEye };
    for (int eye = 0; eye < 2; eye++) {
        QLEyeData *data = eyes[eye];
        data->Pupil = s_pupils[eye];
        data->Glint0 = Offset(s_pupils[eye], -3, -2);
        data->Glint1 = Offset(s_pupils[eye], 3, -2);
        FillCircle(data->Pupil.x, data->Pupil.y, 14, 170);
        FillCircle(data->Pupil.x, data->Pupil.y, 5, 20);
        FillCircle(data->Glint0.x, data->Glint0.y, 1, 255);
        FillCircle(data->Glint1.x, data->Glint1.y, 1, 255);
    }
    frame->ImageData.PixelData = s_pixels;
    frame->ImageData.Width = IMAGE_WIDTH;
    frame->ImageData.Height = IMAGE_HEIGHT;
    frame->ImageData.Timestamp = (double)s_lastFrameTime;

    QLXYPairFloat gaze[2];
    GetGaze(gaze);
    for (int eye = 0; eye < 2; eye++) {
        if (EyeFound(eye)) {
            eyes[eye]->Found = true;
            eyes[eye]->GazePoint = gaze[eye];
        }
    }
    QLXYPairFloat weighted;
    frame->WeightedGazePoint.Valid = GetWeightedGaze(gaze, &weighted) > 0;
    frame->WeightedGazePoint.x = weighted.x;
    frame->WeightedGazePoint.y = weighted.y;
    frame->Distance = 60;
    return QL_ERROR_OK;
}

QLAPI QLDevice_ApplyCalibration(int device, int calibrationId)
{
    Calibration *calibration = FindCalibration(calibrationId);
    if (device != DEVICE_ID) {
        return QL_ERROR_INVALID_DEVICE_ID;
    }
    if (calibration == NULL) {
        return QL_ERROR_INVALID_CALIBRATION_ID;
    }
    s_bias[0] = calibration->bias[0];
    s_bias[1] = calibration->bias[1];
    return QL_ERROR_OK;
}

QLAPI QLAPI_ImportSettings(int settingsId)
{
    Settings *settings = FindSettings(settingsId);
    if (settings == NULL) {
        return QL_ERROR_INVALID_SETTINGS_ID;
    }
    for (int i = 0; i < 4; i++) {
        GetSettingValue(settings, s_marginNames[i], &s_margins[i]);
    }
    return QL_ERROR_OK;
}

QLAPI QLSettings_Create(int source, int *settingsId)
{
    Settings *copyFrom = FindSettings(source);
    if (source != 0 && copyFrom == NULL) {
        return QL_ERROR_INVALID_SETTINGS_ID;
    }
    if (s_settingsCount == MAX_SETTINGS) {
        return QL_ERROR_INTERNAL_ERROR;
    }
    Settings *settings = &s_settings[s_settingsCount++];
    memset(settings, 0, sizeof *settings);
    if (copyFrom != NULL) {
        *settings = *copyFrom;
    }
    *settingsId = s_settingsCount;
    return QL_ERROR_OK;
}

QLAPI QLSettings_SetValueInt32(int settingsId, const char *settingName, int value)
{
    return SetSettingValue(settingsId, settingName, value);
}

QLAPI QLSettings_SetValueBool(int settingsId, const char *settingName, bool value)
{
    return SetSettingValue(settingsId, settingName, value ? 1 : 0);
}

QLAPI QLCalibration_Create(int source, int *calibrationId)
{
    Calibration *copyFrom = FindCalibration(source);
    if (source != 0 && copyFrom == NULL) {
        return QL_ERROR_INVALID_CALIBRATION_ID;
    }
    if (s_calibrationCount == MAX_CALIBRATIONS) {
        return QL_ERROR_INTERNAL_ERROR;
    }
    Calibration *calibration = &s_calibrations[s_calibrationCount++];
    memset(calibration, 0, sizeof *calibration);
    if (copyFrom != NULL) {
        *calibration = *copyFrom;
    }
    *calibrationId = s_calibrationCount;
    return QL_ERROR_OK;
}

/* The stand-in's own file: one line with the bias of the left and the right eye. */
QLAPI QLCalibration_Load(const char *path, int *calibrationId)
{
    QLXYPairFloat bias[2];
    FILE *file = fopen(path, "r");
    if (file == NULL) {
        return QL_ERROR_INVALID_PATH;
    }
    int read = fscanf(file, "%f %f %f %f", &bias[0].x, &bias[0].y, &bias[1].x, &bias[1].y);
    fclose(file);
    if (read != 4) {
        return QL_ERROR_INTERNAL_ERROR;
    }
    if (*calibrationId == 0) {
        QLError error = QLCalibration_Create(0, calibrationId);
        if (error != QL_ERROR_OK) {
            return error;
        }
    }
    Calibration *calibration = FindCalibration(*calibrationId);
    if (calibration == NULL) {
        return QL_ERROR_INVALID_CALIBRATION_ID;
    }
    calibration->bias[0] = bias[0];
    calibration->bias[1] = bias[1];
    return QL_ERROR_OK;
}

QLAPI QLCalibration_Save(const char *path, int calibrationId)
{
    Calibration *calibration = FindCalibration(calibrationId);
    if (calibration == NULL) {
        return QL_ERROR_INVALID_CALIBRATION_ID;
    }
    FILE *file = fopen(path, "w");
    if (file == NULL) {
        return QL_ERROR_INVALID_PATH;
    }
    fprintf(file, "%f %f %f %f\n", calibration->bias[0].x, calibration->bias[0].y,
        calibration->bias[1].x, calibration->bias[1].y);
    fclose(file);
    return QL_ERROR_OK;
}

/* Lays out the targets inside the margins: 5 = the four corners and the centre, 9 = 3 x 3, 16 = 4 x 4. */
QLAPI QLCalibration_Initialize(int device, int calibrationId, QLCalibrationType type)
{
    Calibration *calibration = FindCalibration(calibrationId);
    if (device != DEVICE_ID) {
        return QL_ERROR_INVALID_DEVICE_ID;
    }
    if (calibration == NULL) {
        return QL_ERROR_INVALID_CALIBRATION_ID;
    }
    if (type < QL_CALIBRATION_TYPE_5 || type > QL_CALIBRATION_TYPE_USERDRIVEN_9) {
        return QL_ERROR_NOT_SUPPORTED;
    }
    float left = (float)s_margins[0];
    float width = 100.0f - s_margins[0] - s_margins[1];
    float top = (float)s_margins[2];
    float height = 100.0f - s_margins[2] - s_margins[3];
    int grid = (type == QL_CALIBRATION_TYPE_16) ? 4 : 3;

    calibration->type = type;
    calibration->targetCount = 0;
    for (int row = 0; row < grid; row++) {
        for (int column = 0; column < grid; column++) {
            /* 5 points: the 3 x 3 grid without the middles of its edges */
            if (type == QL_CALIBRATION_TYPE_5 && (row + column) % 2 == 1) {
                continue;
            }
            Target *target = &calibration->targets[calibration->targetCount];
            memset(target, 0, sizeof *target);
            target->targetId = calibration->targetCount + 1;
            target->target.x = left + width * column / (grid - 1);
            target->target.y = top + height * row / (grid - 1);
            calibration->targetCount++;
        }
    }
    return QL_ERROR_OK;
}

QLAPI QLCalibration_GetTargets(int calibrationId, int *numTargets, QLCalibrationTarget *targets)
{
    Calibration *calibration = FindCalibration(calibrationId);
    if (calibration == NULL) {
        return QL_ERROR_INVALID_CALIBRATION_ID;
    }
    if (calibration->targetCount == 0) {
        return QL_ERROR_CALIBRATION_NOT_INITIALIZED;
    }
    int capacity = *numTargets;
    *numTargets = calibration->targetCount;
    for (int i = 0; i < calibration->targetCount && i < capacity; i++) {
        targets[i].targetId = calibration->targets[i].targetId;
        targets[i].x = calibration->targets[i].target.x;
        targets[i].y = calibration->targets[i].target.y;
    }
    return capacity < calibration->targetCount ? QL_ERROR_BUFFER_TOO_SMALL : QL_ERROR_OK;
}

QLAPI QLCalibration_Calibrate(int calibrationId, int targetId, int duration, bool block)
{
    Target *target;
    QLError error = FindTarget(calibrationId, targetId, &target);
    if (error != QL_ERROR_OK) {
        return error;
    }
    target->calibrateUntil = GetTickCount64() + duration;
    target->calibrating = true;
    if (block) {
        Sleep(duration);
    }
    return QL_ERROR_OK;
}

/* CALIBRATING until the duration has passed; then the gaze at that moment becomes the target's sample. */
QLAPI QLCalibration_GetStatus(int calibrationId, int targetId, QLCalibrationStatus *status)
{
    Target *target;
    QLError error = FindTarget(calibrationId, targetId, &target);
    if (error != QL_ERROR_OK) {
        return error;
    }
    if (target->calibrating) {
        if (GetTickCount64() < target->calibrateUntil) {
            *status = QL_CALIBRATION_STATUS_CALIBRATING;
            return QL_ERROR_OK;
        }
        GetGaze(target->sample);
        target->calibrating = false;
        target->sampled = true;
    }
    *status = target->sampled ? QL_CALIBRATION_STATUS_OK : QL_CALIBRATION_STATUS_NO_DATA;
    return QL_ERROR_OK;
}

QLAPI QLCalibration_GetScoring(int calibrationId, int targetId, QLEyeType eye, QLCalibrationScore *score)
{
    Target *target;
    QLError error = FindTarget(calibrationId, targetId, &target);
    if (error != QL_ERROR_OK) {
        return error;
    }
    if (eye != QL_EYE_TYPE_LEFT && eye != QL_EYE_TYPE_RIGHT) {
        return QL_ERROR_NOT_SUPPORTED;
    }
    if (!target->sampled) {
        return QL_ERROR_NOT_FOUND;
    }
    score->x = target->sample[eye].x - target->target.x;
    score->y = target->sample[eye].y - target->target.y;
    score->score = hypotf(score->x, score->y);
    return QL_ERROR_OK;
}

QLAPI QLCalibration_Finalize(int calibrationId)
{
    return FindCalibration(calibrationId) != NULL ? QL_ERROR_OK : QL_ERROR_INVALID_CALIBRATION_ID;
}

QLAPI QLCalibration_Cancel(int calibrationId)
{
    return FindCalibration(calibrationId) != NULL ? QL_ERROR_OK : QL_ERROR_INVALID_CALIBRATION_ID;
}

QLAPI QLCalibration_AddBias(int calibrationId, QLEyeType eye, float xOffset, float yOffset)
{
    Calibration *calibration = FindCalibration(calibrationId);
    if (calibration == NULL) {
        return QL_ERROR_INVALID_CALIBRATION_ID;
    }
    if (eye != QL_EYE_TYPE_LEFT && eye != QL_EYE_TYPE_RIGHT) {
        return QL_ERROR_NOT_SUPPORTED;
    }
    calibration->bias[eye].x += xOffset;
    calibration->bias[eye].y += yOffset;
    return QL_ERROR_OK;
}

/* Waits the duration, then answers the listed target nearest the gaze if it lies within FOCUS_RADIUS
   percent of it, else -1. */
QLAPI QLCalibration_DetectFocusedTarget(int calibrationId, const int *targetIds, int count, int duration, int *focusedTarget)
{
    Target *targets[MAX_TARGETS];
    if (FindCalibration(calibrationId) == NULL) {
        return QL_ERROR_INVALID_CALIBRATION_ID;
    }
    if (count > MAX_TARGETS) {
        return QL_ERROR_BUFFER_TOO_SMALL;
    }
    for (int i = 0; i < count; i++) {
        QLError error = FindTarget(calibrationId, targetIds[i], &targets[i]);
        if (error != QL_ERROR_OK) {
            return error;
        }
    }
    Sleep(duration);

    QLXYPairFloat gaze[2];
    QLXYPairFloat weighted;
    GetGaze(gaze);
    GetWeightedGaze(gaze, &weighted);
    float nearest = FOCUS_RADIUS;
    *focusedTarget = -1;
    for (int i = 0; i < count; i++) {
        float distance = hypotf(targets[i]->target.x - weighted.x, targets[i]->target.y - weighted.y);
        if (distance <= nearest) {
            nearest = distance;
            *focusedTarget = targetIds[i];
        }
    }
    return QL_ERROR_OK;
}
