/*
 * A contract for reading the sales workflow configuration through a single Obtener call.
 */
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;
namespace SELNOLIA.Desktop.Services;
internal interface ISalesWorkflowConfigurationReader{SalesWorkflowConfigurationModel Obtener();}
