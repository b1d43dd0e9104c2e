/*
 * The service Program starts and stops; Reboot makes Program exit, and SoftReboot makes it rebuild
 * the service.
 */
using System;

namespace Service.Middleware
{
    public interface IMiddlewareService
    {
        event EventHandler Reboot;
        event EventHandler SoftReboot;

        void Start();
        void Stop();
    }
}
