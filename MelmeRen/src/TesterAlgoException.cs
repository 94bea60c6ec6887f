using System;
using MelmeRen.Properties;

namespace MelmeRen
{
  /// <summary>
  /// Turns the numeric error codes from eye tracking and calibration into localized messages.
  /// </summary>
  [Serializable]
  public class TesterAlgoException : Exception
  {
    public override string Message
    {
      get
      {
        return newMessage;
      }
    }

    private string newMessage;
    private int errorCode;
    public int ErrorCode
    {
      get
      {
        return errorCode;
      }
    }

    /// <summary>
    /// Code 17 is the calibration accuracy warning, and callers can test for it apart from hard
    /// errors.
    /// </summary>
    public bool isBadCalibrationWarning()
    {
      return errorCode == 17;
    }

    public TesterAlgoException(int errCode)
    {
      errorCode = errCode;

      // A code of -1 gives an empty message. Any code not listed below falls back to the
      // unexpected-error text.
      if (errCode == -1)
        newMessage = "";
      else if (errCode == 1)
        newMessage = TesterAlgoErrors.AUTHENTICATE_ERROR;
      else if (errCode == 17)
        newMessage = TesterAlgoErrors.CALIB_ACCURACY_ERROR;
      else if (errCode == 11)
        newMessage = TesterAlgoErrors.CALIB_ERROR;
      else if (errCode == 10)
        newMessage = TesterAlgoErrors.CALIB_POINT_ERROR;
      else if (errCode == 14)
        newMessage = TesterAlgoErrors.DESERIALIZE_CALIB_ERROR;
      else if (errCode == 12)
        newMessage = TesterAlgoErrors.EYE_GAZE_ERROR;
      else if (errCode == 15)
        newMessage = TesterAlgoErrors.HEAD_MOVEMENT_ERROR;
      else if (errCode == 16)
        newMessage = TesterAlgoErrors.HEAD_ROTATION_ERROR;
      else if (errCode == 7)
        newMessage = TesterAlgoErrors.IMGQ_BACKLIGHT_PRESENT;
      else if (errCode == 6)
        newMessage = TesterAlgoErrors.IMGQ_BAD_FACE_ILLUMINATION;
      else if (errCode == 4)
        newMessage = TesterAlgoErrors.IMGQ_BAD_FACE_ZOOM;
      else if (errCode == 5)
        newMessage = TesterAlgoErrors.IMGQ_FACE_NOT_CENTERED;
      else if (errCode == 8)
        newMessage = TesterAlgoErrors.IMGQ_LOW_IMG_QUALITY;
      else if (errCode == 3)
        newMessage = TesterAlgoErrors.IMGQ_NO_FACE;
      else if (errCode == 2)
        newMessage = TesterAlgoErrors.INIT_ERROR;
      else if (errCode == 9)
        newMessage = TesterAlgoErrors.PROCESS_FRAME_ERROR;
      else if (errCode == 13)
        newMessage = TesterAlgoErrors.SERIALIZE_CALIB_ERROR;
      else
        newMessage = TesterAlgoErrors.UNEXPECTED_ERROR;
    }
  }
}
