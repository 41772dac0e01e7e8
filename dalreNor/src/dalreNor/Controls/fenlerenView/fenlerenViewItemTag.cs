/*
 * Data holder with an authorization-request flag and an unsigned request ID, defaulting to false
 * and zero.
 */
using System;
using dalreNor.Controls.fenlerenView;

namespace dalreNor.Controls.fenlerenView
{
    public class fenlerenViewItemTag
    {
        public bool IsAuthorizationRequest = false;
        public UInt32 RequestID = 0;
    }
}
