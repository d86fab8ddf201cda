using System.Collections.Concurrent;
using CASDK2Net;
using Common.ImageQuality.CommonData;
using Common.Log;
using ProtocalLibComomon;

namespace CA410
{
}
