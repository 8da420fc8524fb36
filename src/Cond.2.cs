namespace Exuvia
{
}
