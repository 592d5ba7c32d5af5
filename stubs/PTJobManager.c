/* Stand-in for PTJobManager.dll, the robot's job manager (a device that is not here).
 * Every JM_* function that JobManager.cs declares: it hands out job ids, keeps the robot
 * options and the bin selection, and appends one line per call to <path>/Log/FenroLin.log,
 * <path> being the folder given to JM_Initialize. JM_Initialize writes <path>/Status/PTP_Status.xml
 * when it is absent: one idle robot (ROBOT_ID 1, ROBOT_TYPE 4) with full cartridges and bins. */
#include <stdarg.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include "wstr.h"

#define JM_XML_OPEN_ERR 201
#define JM_INTERNAL_ERR 204
#define CD_SECTOR 2048
#define AUDIO_SECTOR 2352

typedef struct { uint32_t dwMediumFormat, dwTracks, dwUsed, dwMedium, dwMediumEx; } ImageInfo;
typedef struct { int32_t fEnabled, nLeftBinType, nRightBinType, nDefaultBin; } JM_BinSelection;

static char root[4096];
static uint32_t next_job_id = 1;
static uint32_t robot_options;
static JM_BinSelection bin_selection;

static uint32_t journal(uint32_t rc, const char *fmt, ...)
{
    char file[4200];
    snprintf(file, sizeof file, "%s/Log/FenroLin.log", root);
    FILE *f = fopen(file, "a");
    if (f) {
        va_list ap;
        va_start(ap, fmt);
        vfprintf(f, fmt, ap);
        va_end(ap);
        fprintf(f, " = %u\n", rc);
        fclose(f);
    }
    return rc;
}

static long file_size(const uint16_t *wfile, char *path, size_t size)
{
    struct stat st;
    local_path(wfile, path, size);
    return stat(path, &st) == 0 && S_ISREG(st.st_mode) ? (long)st.st_size : -1;
}

static void write_status_file(void)
{
    char file[4200];
    snprintf(file, sizeof file, "%s/Status/PTP_Status.xml", root);
    FILE *f = fopen(file, "wx");
    if (!f)
        return;
    fprintf(f,
        "<PTRECORD_STATUS>\n <ROBOTS>\n  <ROBOT>\n"
        "   <ROBOT_ID>1</ROBOT_ID>\n   <ROBOT_TYPE>4</ROBOT_TYPE>\n"
        "   <ROBOT_OPTIONS>%u</ROBOT_OPTIONS>\n"
        "   <SYSTEM_ERROR>0</SYSTEM_ERROR>\n   <SYSTEM_STATUS>Idle</SYSTEM_STATUS>\n"
        "   <CARTRIDGES>\n"
        "    <CARTRIDGE><TYPE>Black</TYPE><FILL>100</FILL></CARTRIDGE>\n"
        "    <CARTRIDGE><TYPE>Color</TYPE><FILL>100</FILL></CARTRIDGE>\n"
        "   </CARTRIDGES>\n   <BINS>\n"
        "    <BIN><LOCATION>1</LOCATION><DISCS_IN_BIN>100</DISCS_IN_BIN></BIN>\n"
        "    <BIN><LOCATION>2</LOCATION><DISCS_IN_BIN>100</DISCS_IN_BIN></BIN>\n"
        "   </BINS>\n  </ROBOT>\n </ROBOTS>\n</PTRECORD_STATUS>\n", robot_options);
    fclose(f);
}

uint32_t JM_Initialize(const uint16_t *sPath, const uint16_t *sApp, const uint16_t *sVersion, int32_t fUseJPCallback)
{
    char dir[4200], app[256], version[64];
    struct stat st;
    local_path(sPath, root, sizeof root);
    wstr_to_utf8(sApp, app, sizeof app);
    wstr_to_utf8(sVersion, version, sizeof version);
    if (stat(root, &st) != 0 || !S_ISDIR(st.st_mode)) {
        root[0] = 0;
        return JM_INTERNAL_ERR;
    }
    snprintf(dir, sizeof dir, "%s/Log", root);
    mkdir(dir, 0777);
    snprintf(dir, sizeof dir, "%s/Status", root);
    mkdir(dir, 0777);
    write_status_file();
    return journal(0, "JM_Initialize(\"%s\", \"%s\", \"%s\", %d)", root, app, version, fUseJPCallback);
}

uint32_t JM_Init2(const uint16_t *sValue, uint32_t dwValue)
{
    char value[1024];
    wstr_to_utf8(sValue, value, sizeof value);
    return journal(0, "JM_Init2(\"%s\", %u)", value, dwValue);
}

uint32_t JM_Terminate(void)
{
    return journal(0, "JM_Terminate()");
}

uint32_t JM_GetStatusFile(uint16_t *sFile)
{
    char file[4200];
    snprintf(file, sizeof file, "%s/Status/PTP_Status.xml", root);
    utf8_to_wstr(file, sFile, 260);
    return journal(root[0] ? 0 : JM_INTERNAL_ERR, "JM_GetStatusFile(\"%s\")", file);
}

uint32_t JM_NewJob(const uint16_t *path, uint32_t *nJobID)
{
    char file[4096];
    FILE *f;
    local_path(path, file, sizeof file);
    if (!(f = fopen(file, "r")))
        return journal(JM_XML_OPEN_ERR, "JM_NewJob(\"%s\")", file);
    fclose(f);
    *nJobID = next_job_id++;
    return journal(0, "JM_NewJob(\"%s\", %u)", file, *nJobID);
}

uint32_t JM_PauseJob(uint32_t dwJobID)
{
    return journal(0, "JM_PauseJob(%u)", dwJobID);
}

uint32_t JM_RobotSystemAction(uint32_t hRobotID, uint32_t dwAction)
{
    return journal(0, "JM_RobotSystemAction(%u, %u)", hRobotID, dwAction);
}

uint32_t JM_CancelJob(uint32_t hRobotID, uint32_t dwJobID)
{
    return journal(0, "JM_CancelJob(%u, %u)", hRobotID, dwJobID);
}

uint32_t JM_PromoteJob(uint32_t dwJobID, int32_t nMoveUpDown)
{
    return journal(0, "JM_PromoteJob(%u, %d)", dwJobID, nMoveUpDown);
}

uint32_t JM_ValidateAudio(const uint16_t *sFile, uint32_t *nSectors)
{
    char file[4096];
    long size = file_size(sFile, file, sizeof file);
    if (size < 0)
        return journal(JM_XML_OPEN_ERR, "JM_ValidateAudio(\"%s\")", file);
    *nSectors = (uint32_t)((size + AUDIO_SECTOR - 1) / AUDIO_SECTOR);
    return journal(0, "JM_ValidateAudio(\"%s\", %u)", file, *nSectors);
}

uint32_t JM_SetLanguage(uint32_t dwLanguage)
{
    return journal(0, "JM_SetLanguage(%u)", dwLanguage);
}

uint32_t JM_GetDiscInfo(uint32_t hRobotID, uint32_t dwDriveID, uint32_t dwAmountOfDetail)
{
    return journal(0, "JM_GetDiscInfo(%u, %u, %u)", hRobotID, dwDriveID, dwAmountOfDetail);
}

uint32_t JM_OpenCloseDrive(uint32_t dwDriveID, uint32_t dwOpenOrClose, int32_t fWaitToReturn)
{
    return journal(0, "JM_OpenCloseDrive(%u, %u, %d)", dwDriveID, dwOpenOrClose, fWaitToReturn);
}

uint32_t JM_GetImageInfo(const uint16_t *sFile, ImageInfo *info)
{
    char file[4096];
    long size = file_size(sFile, file, sizeof file);
    if (size < 0)
        return journal(JM_XML_OPEN_ERR, "JM_GetImageInfo(\"%s\")", file);
    memset(info, 0, sizeof *info);
    info->dwTracks = 1;
    info->dwUsed = (uint32_t)((size + CD_SECTOR - 1) / CD_SECTOR);
    return journal(0, "JM_GetImageInfo(\"%s\", %u)", file, info->dwUsed);
}

uint32_t JM_GetRobotOptions(uint32_t hRobotID, uint32_t *dwAction)
{
    *dwAction = robot_options;
    return journal(0, "JM_GetRobotOptions(%u, %u)", hRobotID, robot_options);
}

uint32_t JM_SetRobotOptions(uint32_t hRobotID, uint32_t dwAction)
{
    robot_options = dwAction;
    return journal(0, "JM_SetRobotOptions(%u, %u)", hRobotID, dwAction);
}

uint32_t JM_SetBinSelection(const JM_BinSelection *b)
{
    bin_selection = *b;
    return journal(0, "JM_SetBinSelection(%d, %d, %d, %d)", b->fEnabled, b->nLeftBinType, b->nRightBinType, b->nDefaultBin);
}

uint32_t JM_GetBinSelection(JM_BinSelection *b)
{
    *b = bin_selection;
    return journal(0, "JM_GetBinSelection(%d, %d, %d, %d)", b->fEnabled, b->nLeftBinType, b->nRightBinType, b->nDefaultBin);
}
