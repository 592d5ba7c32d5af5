/* Stand-in for Filechck.dll, the licence library (not here). It has no licence to give: every
 * call refuses with a negative code of the library's own list, and nothing makes one pass. */
#include <stdint.h>

#define CPROT_BAD_UNLOCK_CODE (-3)
#define CPROT_PRODUCT_NOT_AUTHORIZED (-4)
#define CPROT_INVALID_INSTALLATION_ID (-21)
#define CPROT_CANNOT_CONNECT_TO_INTERNET (-68)

int32_t CheckLicense(int64_t *parmValue) { (void)parmValue; return CPROT_PRODUCT_NOT_AUTHORIZED; }
int32_t ValidateDLL(int64_t *customer, int64_t *product, int64_t *parmValue) { (void)customer; (void)product; (void)parmValue; return CPROT_PRODUCT_NOT_AUTHORIZED; }
int32_t InternetActivate(const char *license, const char *proxy, int32_t port) { (void)license; (void)proxy; (void)port; return CPROT_CANNOT_CONNECT_TO_INTERNET; }
int32_t InstallLicense(const char *unlockCode) { (void)unlockCode; return CPROT_BAD_UNLOCK_CODE; }
int32_t ReturnLicense(const char *license, const char *proxy, int32_t port) { (void)license; (void)proxy; (void)port; return CPROT_CANNOT_CONNECT_TO_INTERNET; }
int32_t DisplayInstallationID(char *buffer) { (void)buffer; return CPROT_INVALID_INSTALLATION_ID; }
int32_t GetComputerID(const char *computerID) { (void)computerID; return CPROT_PRODUCT_NOT_AUTHORIZED; }
