/*
 * Result codes for license operations: OK is zero and each later member takes the next integer, so
 * ERROR_DEFAULT is 1 and ERROR_EXCEPTION is 2.
 */
namespace License
{
  public enum CUMULUS_RETURN_CODE
  {
    OK = 0,
    ERROR_DEFAULT,
    ERROR_EXCEPTION,
    ERROR_NETWORK_ACCESS,
    ERROR_INVALID_PARAMETERS,
    ERROR_VALIDATION_FAILED,
    ERROR_NOT_AUTHORIZED,
    ERROR_MAX_OTP_REACHED,
    ERROR_UPDATE_FAILED,
    ERROR_DEVICE,
    STATUS_DEV_AUTH_ERR,
    ERROR_INVALID_OTP,
    ERROR_INVALID_USER,
    ERROR_SEAT_COUNT,
    ERROR_INTERNAL,
    AUTH_FAILED,
    ERROR_NO_USER,
    STATUS_AUTH_FAILED,
    ERROR_NO_DEVICE,
    DEVICE_AUTH_ERROR
  };
}
