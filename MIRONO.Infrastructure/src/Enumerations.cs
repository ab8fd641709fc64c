using System.Windows;

namespace MIRONO.Infrastructure
{
}
