/*
 * Carries the cloud API base address, read from the configuration section named by ConfigSection.
 */
using System.ComponentModel.DataAnnotations;

namespace Connector.Ui.Config;

public class CloudOptions
{
    public const string ConfigSection = "CloudOptions";

    /// <summary>
    /// Data-annotation validation rejects a null Uri, and the initializer gives it a starting
    /// value.
    /// </summary>
    [Required]
    public required Uri Uri { get; set; } = new Uri("https://dev-cluster.service.example/api/v1");
}
