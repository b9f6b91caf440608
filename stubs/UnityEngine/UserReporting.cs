// Stand-in for Unity Services' Core and User Reporting cloud service (Unity.Services.Core,
// Unity.Services.UserReporting). It keeps the ongoing report, and SendUserReport writes it as one JSON file
// into persistentDataPath/UserReports/ instead of uploading it. Not Unity's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Unity.Services.UserReporting.Client;
using UnityEngine;

namespace Unity.Services.Core
{
    public static class UnityServices
    {
        /// <summary>
        /// Completes at once without initializing any service, unlike Unity Services, which sets up
        /// its cloud services.
        /// </summary>
        public static Task InitializeAsync() => Task.CompletedTask;
    }
}

namespace Unity.Services.UserReporting.Client
{
    public class UserReportingClientConfiguration
    {
        public UserReportingClientConfiguration(int maximumEventCount, int maximumMeasureCount, int framesPerMeasure, int maximumScreenshotCount, MetricsGatheringMode metricsGatheringMode)
        {
        }
    }
}

namespace Unity.Services.UserReporting
{
    public enum MetricsGatheringMode
    {
        Legacy
    }

    public class UserReportingService
    {
        public static UserReportingService Instance { get; } = new UserReportingService();

        private Report m_Report;

        private Report Ongoing => m_Report ?? (m_Report = new Report());

        /// <summary>
        /// The configuration is ignored in this stub.
        /// </summary>
        public void Configure(UserReportingClientConfiguration configuration)
        {
        }

        /// <summary>
        /// Only the requested size is recorded; no image is captured and source is ignored.
        /// </summary>
        public void TakeScreenshot(int maximumWidth, int maximumHeight, object source) => Ongoing.Screenshots.Add(new[] { maximumWidth, maximumHeight });

        public void AddAttachmentToReport(string title, string fileName, byte[] data, string mediaType)
        {
            var text = mediaType.StartsWith("text/") ? Encoding.UTF8.GetString(data) : Convert.ToBase64String(data);
            Ongoing.Attachments.Add(new Dictionary<string, string> { { "Name", title }, { "FileName", fileName }, { "ContentType", mediaType }, { "Data", text } });
        }

        public void CreateNewUserReport() => _ = Ongoing;

        public void ClearOngoingReport() => m_Report = null;

        public void SetReportSummary(string summary) => Ongoing.Summary = summary;

        public void SetReportDescription(string description) => Ongoing.Description = description;

        public void AddDimensionValue(string dimension, string value) => Ongoing.Dimensions.Add(new Dictionary<string, string> { { "Name", dimension }, { "Value", value } });

        /// <summary>
        /// Both callbacks run synchronously before returning: progress once with 1, then the
        /// result, unlike the service, which uploads asynchronously and reports progress as it
        /// goes.
        /// </summary>
        public void SendUserReport(Action<float> progressUpdate, Action<bool> result)
        {
            bool success;
            try
            {
                var folder = Path.Combine(Application.persistentDataPath, "UserReports");
                Directory.CreateDirectory(folder);
                var path = Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".json");
                File.WriteAllText(path, JsonConvert.SerializeObject(Ongoing, Formatting.Indented));
                Debug.Log("User report written to " + path);
                success = true;
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                success = false;
            }

            progressUpdate(1);
            result(success);
        }

        private class Report
        {
            public string Summary;
            public string Description;
            public List<Dictionary<string, string>> Dimensions = new List<Dictionary<string, string>>();
            public List<int[]> Screenshots = new List<int[]>();
            public List<Dictionary<string, string>> Attachments = new List<Dictionary<string, string>>();
        }
    }
}
