using Microsoft.Data.SqlClient;
using SELNOLIA.Core.Services;
using SELNOLIA.Desktop.Models;
namespace SELNOLIA.Desktop.Services;
internal interface ISalesWorkflowConfigurationReader{SalesWorkflowConfigurationModel Obtener();}
