/*
 * Defines plain serializable holders for update details, with a wrapper whose list lets a history
 * of several versions live in one object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEditor;

namespace WebGLPublisher
{
    [Serializable]
    public class UpdateInfo
    {
        public string version;
        public string description;
        public string download_url;
        public string changelog;
        public string release_date;
        public long file_size;
        public bool force_update;
    }

    [Serializable]
    public class VersionHistoryWrapper
    {
        public List<UpdateInfo> versions;
    }
}
